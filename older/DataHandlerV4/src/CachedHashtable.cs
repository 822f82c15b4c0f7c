/*
 * Caches values behind weak references in a Hashtable. When a collected entry is read, the reload
 * delegate rebuilds it and the result is cached again. A key that was never set returns null
 * instead of being reloaded.
 */
using System;
using System.Collections;

namespace DataHandlerV4
{
	public class CachedHashtable
	{
		Reload reload;

		public CachedHashtable( Reload reload ){
			this.reload = reload;
		}

		private Hashtable table = new Hashtable();



		public Object this[ Object key ]{
			set{
				lock( this ){
					table[key] = new WeakReference(value);
				}
			}
			get{
				lock( this ){
					WeakReference wref = (WeakReference)table[key];
					if( wref == null ){
						return null;
					}

					Object ret = wref.Target;
					if( ret == null ){
						Object newdata = reload(key);
						table[key] = new WeakReference(newdata);
						return newdata;
					}
					return ret;
				}
			}
		}

		/// <summary>
		/// Unlike the indexer, this takes no lock and never reloads.
		/// </summary>
		public bool IsAlive( Object key ){
			Object val = table[key];
			if( val == null ){
				return false;
			}else{
				WeakReference wref = (WeakReference)val;
				return wref.IsAlive;
			}
		}

		public void Remove( Object key ){
			lock( this ){
				table.Remove( key );
			}
		}
	}
}
