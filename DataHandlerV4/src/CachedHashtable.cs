/*
 * Keeps values behind weak references so the garbage collector may drop them; when a stored
 * entry's target is gone, the indexer rebuilds it through the reload delegate under the same lock
 * the setter uses. Also holds a tokenizer that splits a string on a single delimiter character.
 */
using System;
using System.Threading;
using System.Collections;

namespace DataHandlerV4
{
	/// <summary>
	/// Thread-safe
	/// </summary>
	public class CachedHashtable
	{
		Reload reload;
		Hashtable table = new Hashtable();

		public object this[object key]
		{
			get 
			{
				lock(this)
				{
					WeakReference wr = (WeakReference)table[key];
					// A key never stored returns null without calling reload; only an entry whose
					// value was collected is reloaded.
					if(wr == null) return null;
					object val = wr.Target;
					if(val == null)
					{
						// キャッシュが破棄されていたら、読み込み直す。
						object newVal = reload(key);
						table[key] = new WeakReference(newVal);
						return newVal;
					}
					else
					{
						// キャッシュが生きていたら、そのまま返す。
						return val;
					}
				}
			}
			set
			{
				lock(this)
				{
					table[key] = new WeakReference(value);
				}
			}
		}
		public bool IsAlive(object key)
		{
			// Reads without taking the lock used by the indexer; a Hashtable allows readers
			// beside one writer.
			object wrobj = table[key];
			if(wrobj == null) return false;
			WeakReference wr = (WeakReference)wrobj;
			return wr.IsAlive;
		}
		public void Remove(object key)
		{
			lock(this)
			{
				table.Remove(key);
			}
		}
		public CachedHashtable(Reload reload)
		{
			this.reload = reload;
		}
	}
	internal class MyStringTokenizer {
		private char delim;
		private string target;
		private int p;

		public MyStringTokenizer(string str, string delims) 
		{
			p = 0;
			if(delims == null || delims.Length == 0)
			{
				delim = ' ';
			}
			else
			{
				// Only the first character of delims is used.
				delim = delims[0];
			}
			target = str;
		}

		public virtual string nextToken() 
		{
			int start = p;
			while(p < target.Length && target[p] != delim)
			{
				p ++;
			}
			int end = p;
			// Steps past the delimiter, so "a,,b" with ',' yields "a", "", "b", while "a," yields
			// only "a" because hasMoreTokens then finds p equal to the length.
			p ++;
			return target.Substring(start, end - start);
		}

		public virtual bool hasMoreTokens() 
		{
			return p < target.Length;
		}
	}
}
