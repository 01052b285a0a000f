/*
 * Extension helpers for building dictionaries from sequences with a rule for duplicate keys,
 * merging dictionaries and hashtables, string encoding and hashing, splitting or flattening
 * sequences, and joining lists into comma-separated text. Most sequence helpers are lazy iterators
 * and run only when enumerated. SafeForEach and GetIndexOf are the exceptions: they walk the
 * sequence as soon as they are called. PartitionInto works out a set size and hands it to InSetsOf
 * to do the splitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;

namespace System
{

	public static class ExtensionMethods
    {

        #region ToDictionaryFavor

		static Func<Object, Object, Object, Object> conflictResolver;

	    /// <summary>
	    /// The first item seen for a key wins, and valueSelector is called only for that item, so
	    /// later duplicates are skipped without their values being computed.
	    /// </summary>
	    public static Dictionary<T1, T2> ToDictionaryFavorFirst<T, T1, T2>(this IEnumerable<T> list, Func<T, T1> keySelector, Func<T, T2> valueSelector)
	    {
            var dictionary = new Dictionary<T1, T2>();
            foreach (var item in list)
            {
                var key = keySelector(item);
                if (!dictionary.ContainsKey(key))
                {
                    dictionary.Add(key, valueSelector(item));
                }
            }

            return dictionary;
	    }

	    /// <summary>
	    /// The last item seen for a key wins: each later duplicate overwrites the stored value.
	    /// </summary>
	    public static Dictionary<T1, T2> ToDictionaryFavorLast<T, T1, T2>(this IEnumerable<T> list, Func<T, T1> keySelector, Func<T, T2> valueSelector )
	    {
            var dictionary = new Dictionary<T1, T2>();
            foreach (var item in list)
            {
                var key = keySelector(item);
                if (dictionary.ContainsKey(key))
                {
                    dictionary[key] = valueSelector(item);
                }
                else
                {
                    dictionary.Add(key, valueSelector(item));
                }
            }

            return dictionary;
	    }


	    /// <summary>
	    /// On a repeated key, compareFunc gets the stored value and then the new value, and its
	    /// result is kept; with Math.Max, pairs (k,3) and (k,5) leave k mapped to 5.
	    /// </summary>
	    public static Dictionary<T1, T2> ToDictionaryCompare<T, T1, T2>(this IEnumerable<T> list, Func<T, T1> keySelector, Func<T, T2> valueSelector, Func<T2,T2,T2> compareFunc)
	    {
            var dictionary = new Dictionary<T1, T2>();
            foreach (var item in list)
            {
                var key = keySelector(item);
                if (!dictionary.ContainsKey(key))
                {
                    dictionary.Add(key, valueSelector(item));
                }
                else
                {
                    var lastValue = dictionary[key];
                    var current = valueSelector(item);
                    dictionary[key] = compareFunc(lastValue, current);
                }
            }

            return dictionary;
	    }

        #endregion

        /// <summary>
        /// Hashes the UTF-8 bytes of the string with SHA-1 and returns the 20-byte digest as Base64
        /// text.
        /// </summary>
        public static string ToSHA1(this string value)
	    {
	        using(var sha1Managed = new SHA1Managed())
	        {
	            var bytes = sha1Managed.ComputeHash(Encoding.UTF8.GetBytes(value));
	            return Convert.ToBase64String(bytes);
	        }
	    }

		/// <summary>
		/// Encoding.Unicode is UTF-16 little-endian, so each char becomes at least two bytes.
		/// </summary>
		public static byte[] ToBytes(this string value)
        {
            return Encoding.Unicode.GetBytes(value);
        }

		public static byte[] ToASCIIBytes(this string value)
		{
			return Encoding.ASCII.GetBytes( value);
		}

		/// <summary>
		/// Decodes the string as Base64 text and returns the decoded bytes.
		/// </summary>
		public static byte[] ToBase64( this string value )
		{
			return Convert.FromBase64String( value );
		}

		/// <summary>
		/// Yields, lazily, every type in the given assemblies for which func(obj, type) returns
		/// true, in assembly order.
		/// </summary>
		internal static IEnumerable<Type> GetTypes<T>( this T obj, Func<T, Type, bool> func, params Assembly[] asmblys )
		{
			foreach( var assembly in asmblys )
			{
				foreach( var type in assembly.GetTypes() )
				{
					if( func( obj, type ) )
					{
						yield return type;
					}
				}
			}
		}

		public static IEnumerable<T> Flatten<T>( this IEnumerable<IEnumerable<T>> obj )
		{
			foreach( var enumerable in obj )
			{
				foreach( var item in enumerable )
				{
					yield return item;
				}
			}
		}

		/// <summary>
		/// Pairs every outer item with each matching inner item, or with null when none matches.
		/// Inner items whose key matches no outer item then follow, paired with a null outer. Both
		/// sequences are enumerated more than once, once to build the lookups and again in the
		/// queries.
		/// </summary>
		public static IEnumerable<TResult> FullOuterJoin<TOuter, TInner, TKey, TResult>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner, Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector) where TOuter : class where TInner : class
		{
			var innerLookup = inner.ToLookup(innerKeySelector);
			var outerLookup = outer.ToLookup(outerKeySelector);

			var unmachableInners = from innerItem in inner
								   where !outerLookup.Contains(innerKeySelector(innerItem))
								   select resultSelector(default(TOuter), innerItem);

			var leftJoinedOuters = from outerItem in outer
								   from innerItem in innerLookup[outerKeySelector(outerItem)].DefaultIfEmpty(null)
								   select resultSelector(outerItem, innerItem);

			return leftJoinedOuters.Concat(unmachableInners);
		}

		/// <summary>
		/// Items are joined with a bare comma and no spaces; an empty list gives an empty string.
		/// </summary>
		public static string ToCommaDelimited( this List<string> source )
		{
			var output = new StringBuilder();

			foreach( var item in source )
			{
				if( output.Length > 0 )
				{
					output.Append( "," );
				}

				output.Append( item.ToString() );
			}

			return output.ToString();
		}

		public static string ToCommaDelimited( this List<int> source )
		{
			var output = new StringBuilder();

			foreach( var item in source )
			{
				if( output.Length > 0 )
				{
					output.Append( "," );
				}

				output.Append( item.ToString() );
			}

			return output.ToString();
		}

		public static string ToCommaDelimited( this List<Guid> source )
		{
			var output = new StringBuilder();

			foreach( var item in source )
			{
				if( output.Length > 0 )
				{
					output.Append( "," );
				}

				output.Append( item.ToString() );
			}

			return output.ToString();
		}

		/// <summary>
		/// The set size is count / parts rounded up: 10 items into 3 parts gives 4, so the sets
		/// hold 4, 4 and 2 items. When parts is 0, the integer division throws
		/// DivideByZeroException.
		/// </summary>
		public static IEnumerable<IEnumerable<T>> PartitionInto<T>( this IEnumerable<T> source, int parts )
		{
			var list = source as T[] ?? source.ToArray();
		    var count = list.Length;
			var max = (count / parts) + (((count % parts) > 0) ? 1 : 0);

			return list.InSetsOf( max );
		}

		/// <summary>
		/// A fresh list is started after each full set is yielded, so sets already handed out are
		/// not changed afterwards. A shorter last set is yielded only if it holds any items.
		/// </summary>
		public static IEnumerable<IEnumerable<T>> InSetsOf<T>( this IEnumerable<T> source, int max )
		{
			var toReturn = new List<T>( max );

			foreach( var item in source )
			{
				toReturn.Add( item );
				if( toReturn.Count == max )
				{
					yield return toReturn;
					toReturn = new List<T>( max );
				}
			}

			if( toReturn.Any() )
			{
				yield return toReturn;
			}
		}

		/// <summary>
		/// Runs at once, not lazily. An exception from MoveNext or from the action goes to
		/// errorHandler, and the loop moves on to the next element. The same collection is returned
		/// so that calls can be chained.
		/// </summary>
		public static IEnumerable<T> SafeForEach<T>( this IEnumerable<T> collection, Action<T> action, Action<Exception> errorHandler)
		{
			var enumerator = collection.GetEnumerator();
			while( true )
			{
				try
				{
					if( !enumerator.MoveNext() )
					{
						break;
					}
					action( enumerator.Current );
				}
                catch (Exception ex)
				{
					errorHandler( ex );
				}
			}

			return collection;
		}

		/// <summary>
		/// Returns the zero-based position of the first item that passes the test, or -1 if none
		/// does.
		/// </summary>
		public static int GetIndexOf<T>(this IEnumerable<T> collection, Func<T, bool> test)
		{
			var count = 0;

			foreach (var item in collection)
			{
				if (test(item))
				{
					return count;
				}

				count++;
			}

			return -1;
		}

		/// <summary>
		/// Keys only in otherDictionary are added. For a key in both, the value is left alone when
		/// the two values are Equal; otherwise the resolver gets (key, existing, incoming). The
		/// default resolver keeps the existing value, so {a:1} merged with {a:2, b:3} gives {a:1,
		/// b:3}.
		/// </summary>
		public static void Merge<TKey, TValue>( this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> otherDictionary, Func<TKey, TValue, TValue, TValue> conflictResolver = null)
		{
			if (dictionary == null) throw new ArgumentNullException("dictionary", "Cannot merge into a null dictionary.");
			if (otherDictionary == null || otherDictionary.Count == 0) return;

			if (conflictResolver == null) conflictResolver = (key, value1, value2) => value1;

			foreach (var otherPair in otherDictionary)
			{
				if (dictionary.ContainsKey(otherPair.Key)) // Conflict detected
				{
					if (!dictionary[otherPair.Key].Equals(otherPair.Value)) // Values differ!
					{
						dictionary[otherPair.Key] = conflictResolver(otherPair.Key, dictionary[otherPair.Key], otherPair.Value);
					}
				}
				else // No conflict
				{
					dictionary.Add(otherPair.Key, otherPair.Value);
				}
			}        
		}
		/// <summary>
		/// Same rules as the generic Merge above, applied to untyped Hashtable keys and values.
		/// </summary>
		public static void Merge(this Hashtable hashtable, Hashtable otherTable, Func<Object, Object, Object, Object> conflictResolver = null )
		{
			if( hashtable == null ) throw new ArgumentNullException( "hashtable", "Cannot merge into a null hashtable." );
			if( otherTable == null || otherTable.Count == 0 ) return;

			if( conflictResolver == null ) conflictResolver = ( key, value1, value2 ) => value1;

			foreach( var key in otherTable.Keys )
			{
				if( hashtable.ContainsKey( key ) ) // Conflict detected
				{
					if( !hashtable[key].Equals( otherTable[key] ) ) // Values differ!
					{
						hashtable[key] = conflictResolver( key, hashtable[key], otherTable[key] );
					}
				}
				else // No conflict
				{
					hashtable.Add( key, otherTable[key] );
				}
			}
		}
    }
}
