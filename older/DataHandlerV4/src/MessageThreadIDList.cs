/*
 * Keeps thread IDs unique and in ascending order. Construction seeds the list from the numeric
 * names of the thread files that match the layout's wildcard, and Add then keeps the list sorted.
 */
using System;
using System.IO;
using System.Collections;

namespace DataHandlerV4
{
	public class MessageThreadIDList
	{
		private ArrayList table = new ArrayList();


		public MessageThreadIDList( FileLayoutManagerForML layoutML ){
			string[] files = Directory.GetFiles( Path.GetDirectoryName(layoutML.GetMessageThreadFileNameWildCard()), Path.GetFileName(layoutML.GetMessageThreadFileNameWildCard()) );
			foreach( string filename in files ){
				if( FileLayoutManagerForML.IsMessageThreadFileName(filename) ){
					// int.Parse throws for a file name that is not an integer.
					table.Add( int.Parse( Path.GetFileNameWithoutExtension(filename) ) );
				}
			}
			table.Sort();
		}

		public void Add( int messageThreadID ){
			lock( this ){
				// Contains scans the list, and the whole list is sorted again after each new ID.
				if( ! table.Contains(messageThreadID) ){
					table.Add( messageThreadID );
					table.Sort();
				}
			}
		}

		public void Clear(){
			table.Clear();
		}

		public int Count{
			get{
				lock( this ){
					return table.Count;
				}
			}
		}

		public void Remove( int messageThreadID ){
			lock( this ){
				table.Remove( messageThreadID );
			}
		}

		public int this[ int index ]{
			get{
				lock( this ){
					return (int)table[index];
				}
			}
		}
	}
}
