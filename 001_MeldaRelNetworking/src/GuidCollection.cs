using System;
using System.Collections;

namespace MeldaRel.Networking
{
	/// <summary>
	/// Collection of Guids.  Same as the .NET Framework version 1.1
	/// System.Collections.StringCollection class, called as such to avoid
	/// casting problems.
	/// </summary>
	public class GuidCollection : IList, ICollection, IEnumerable, ICloneable
	{
		/// <summary>
		/// Shared read-only empty instance used by the set operators in place of a null argument;
		/// any attempt to change it throws NotSupportedException.
		/// </summary>
		public static readonly GuidCollection	Empty = new GuidCollection(0).ReadOnly();

		// Growth factor of 3/2, same as System.Collections.ArrayList
		const double						GROWTH_FACTOR = 1.5;
		/// <summary>
		/// Smallest amount the array grows by, so that small arrays don't grow one slot at a time:
		/// 0 becomes 4, 4 becomes 8, 8 becomes 12, and only from 8 upward does the 3/2 factor give
		/// more (12 becomes 18).
		/// </summary>
		const int							MIN_GROWTH_STEP = 4;

		int									count = 0;				// items in use
		Guid[]								items = null;			// the guids
		object						 		syncroot = null;
		bool								isreadonly = false;
		GuidCollection						wrapped = null;

		/// <summary>
		/// Private constructor used to create read-only GuidCollections. 
		/// </summary>
		private GuidCollection( GuidCollection wrapped )
		{
			// A read-only wrapper holds no array of its own and sends every read to the wrapped
			// collection, so it shows later changes made through that collection.
			this.syncroot = wrapped.syncroot;
			this.wrapped = wrapped;
			this.isreadonly = true;
		}

		/// <summary>
		/// Special-case enumerator so we don't have to copy all elements in the
		/// collection when the collection is only partially full.
		/// </summary>
		private class Enumerator : IEnumerator
		{
			private	Guid[]	items;
			private int		count;
			private int		index;

			/// <summary>
			/// The enumerator keeps the array reference and count from the moment it was created;
			/// items added afterwards aren't seen, and a later grow or shrink leaves it reading the
			/// old array.
			/// </summary>
			public Enumerator( Guid[] items, int count )
			{
				this.items = items;
				this.count = count;
				Reset();
			}

			public bool MoveNext()
			{
				// Starting from -1, the first call moves to 0; with count 0 it returns false right
				// away.
				return ( ++index < count );
			}

			public object Current
			{
				get
				{
					// No bounds check here, so reading Current before MoveNext throws
					// IndexOutOfRangeException from the array instead of
					// InvalidOperationException.
					return items[index];
				}
			}

			public void Reset()
			{
				index = -1;
			}
		}

		/// <summary>
		/// Create a new, empty collection.
		/// </summary>
		public GuidCollection()
		{
			items = new Guid[MIN_GROWTH_STEP];
			isreadonly = false;
			syncroot = new object();
		}

		/// <summary>
		/// Create an empty collection with a given capacity.
		/// </summary>
		public GuidCollection( int capacity )
		{
			if( capacity < 0 )
				throw new ArgumentOutOfRangeException( "capacity" );

			items = new Guid[capacity];
			isreadonly = false;
			syncroot = new object();
		}

		/// <summary>
		/// Create a GuidCollection that contains a single element.
		/// </summary>
		public GuidCollection( Guid guid )
		{
			count = 1;
			items = new Guid[] { guid };
			isreadonly = false;
			syncroot = new object();
		}

		/// <summary>
		/// Create a GuidCollection that contains the elements of the given
		/// collection. As usual, the order of guids is undefined.
		/// </summary>
		public GuidCollection( ICollection collection )
		{
			// The source must hold Guids; CopyTo throws if its elements can't be stored in a Guid
			// array.
			count = collection.Count;
			items = new Guid[count];
			collection.CopyTo( items, 0 ); 
			isreadonly = false;
			syncroot = new object();
		}

		/// <summary>
		/// Creates and returns a shallow copy of this collection.
		/// </summary>
		public object Clone()
		{
			// A wrapper clones what it wraps, so the clone is writable and not read-only.
			if( isreadonly )
				return wrapped.Clone();
			else
			{
				GuidCollection new_list = new GuidCollection();
				// Guids are value types, so cloning the array copies the elements too; the copy
				// also keeps the spare capacity.
				new_list.items = items.Clone() as Guid[];
				new_list.count = count;

				return new_list;
			}
		}

		/// <summary>
		/// Returns an enumerator to iterate over the collection.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			if( isreadonly )
				return wrapped.GetEnumerator();
			else
				return new Enumerator( items, count );
		}

		/// <summary>
		/// Returns the number of Guids in the collection.  
		/// </summary>
		public int Count
		{
			get
			{
				return isreadonly ? wrapped.Count : count;
			}
		}

		/// <summary>
		/// true if the collection is synchronized (thread-safe); otherwise, false.
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the collection.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return syncroot;
			}
		}

		/// <summary>
		/// Copies the entire collection to a compatible one-dimensional Array,
		/// starting at the specified index of the target array.
		/// </summary>
		public void CopyTo( Array array, int index )
		{
			// Goes through ToArray so that only the count elements in use are copied, not the
			// unused tail of the backing array.
			ToArray().CopyTo( array, index );
		}

		/// <summary>
		/// true if the collection has a fixed size; otherwise, false. 
		/// </summary>
		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}
 
		/// <summary>
		/// true if the collection is read-only; otherwise, false.
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				return isreadonly;
			}
		}

		/// <summary>
		/// Special-case renamed version of the Item property, prefixed by "System.Collections.IList".
		/// This version is unique to GuidCollections!
		/// </summary>
		object IList.this[int index]
		{
			get
			{
				return this[index];
			}  
			set
			{
				// The unboxing cast throws InvalidCastException for non-Guid values and
				// NullReferenceException for null; the other IList members below behave the same
				// way.
				this[index] = (Guid)value;
			}
		}

		/// <summary>
		/// Adds an object to the collection.
		/// </summary>
		int IList.Add( object value )
		{
			return Add( (Guid)value );
		}

		/// <summary>
		/// Determines whether the collection contains a specific element.
		/// </summary>
		bool IList.Contains( object value )
		{
			return Contains( (Guid)value );
		}

		/// <summary>
		/// Searches the collection for a specific value.
		/// </summary>
		int IList.IndexOf( object value )
		{
			return IndexOf( (Guid)value );
		}

		/// <summary>
		/// Inserts an element into the collection at the specified index
		/// </summary>
		void IList.Insert( int index, object value )
		{
			Insert( index, (Guid)value );
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the collection.
		/// </summary>
		void IList.Remove( object value )
		{
			Remove( (Guid)value );
		}

		/// <summary>
		/// Get or set the element at the given index.
		/// </summary>
		public Guid this[ int index ]
		{ 		
			get
			{
				if( isreadonly )
					return wrapped[index];
				else
				{
					if( index < 0 || index >= count )
						throw new ArgumentOutOfRangeException( "index" );

					return items[index];
				}
			}
			set
			{
				if( isreadonly )
					throw new NotSupportedException( "Collection is read-only." );

				if( index < 0 || index >= count )
					throw new ArgumentOutOfRangeException( "index" );

				items[index] = value;
			}
		}

		/// <summary>
		/// Adds guid to the collection.  If unique is true, guid is added only if
		/// it isn't already in the collection.  Returns the guid's index in the
		/// collection.
		/// </summary>
		public int Add( Guid value, bool unique )
		{
			// With unique set this is a linear scan, so adding n unique items costs O(n²)
			// comparisons.
			int	index = unique ? IndexOf( value ) : -1;

			if( -1 == index )
				index = Add( value );

			return index;
		}

		/// <summary>
		/// Adds a guid to the collection.  Returns the 0-based index of the item.
		/// </summary>
		public int Add( Guid value )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( count == items.Length )
			{	// Make more room. 
				// The new size is the larger of length+4 and length*1.5; with capacity 0 (from the
				// capacity constructor) this gives 4, where 1.5 alone would stay at 0.
				Guid[]	temp = new Guid[ Math.Max( items.Length + MIN_GROWTH_STEP, (int)(items.Length * GROWTH_FACTOR) ) ];
				items.CopyTo( temp, 0 );
				items = temp;
			}

			int index = count++;
			items[index] = value;

			return index;
		}

		/// <summary>
		/// Clears the collection of all guids.
		/// </summary>
		public void Clear()
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			count = 0;
			// Clearing also drops any large array, going back to the default capacity of 4.
			items = new Guid[MIN_GROWTH_STEP];
		}

		/// <summary>
		/// Returns true if the collection contains the given guid.
		/// </summary>
		public bool Contains( Guid value )
		{
			return -1 != IndexOf( value );
		}

		/// <summary>
		/// Returns the 0-based index of the object in the collection, or -1 if it
		/// isn't contained in the collection.
		/// </summary>
		public int IndexOf( Guid value )
		{
			if( isreadonly )
				return wrapped.IndexOf( value );
			else
			{
				for( int index = 0; index < count; index++ )
					if( value == items[index] )
						return index;

				return -1;
			}
		}

		/// <summary>
		/// Returns the 0-based index of the object in the collection, searching
		/// backward from the end of the collection.
		/// </summary>
		public int LastIndexOf( Guid value )
		{
			if( isreadonly )
				return wrapped.LastIndexOf( value );
			else
			{
				for( int index = (count - 1); index >= 0; index-- )
					if( value == items[index] )
						return index;

				return -1;
			}
		}

		/// <summary>
		/// Inserts an object into the collection at the given index.
		/// </summary>
		public void Insert( int index, Guid value )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( index < 0 || index > count )
				throw new ArgumentOutOfRangeException( "index" );

			// When full, the new array is filled in one pass: the prefix, then the new value, then
			// the shifted suffix, so nothing is copied twice.
			if( count == items.Length )
			{	// Make more room. 
				Guid []temp = new Guid[Math.Max( items.Length + MIN_GROWTH_STEP, (int)(items.Length * GROWTH_FACTOR) )];
				if( index > 0 )
					Array.Copy( items, 0, temp, 0, index );

				temp[index] = value;

				if( index < count )
					Array.Copy( items, index, temp, index + 1, count - index );

				items = temp;
				count++;
			}
			else
			{
				// Array.Copy handles overlapping source and destination within one array
				// correctly, so shifting right in place is valid.
				Array.Copy( items, index, items, index + 1, count - index );
				items[index] = value;
				count++;
			}
		}

		/// <summary>
		/// If removeall is false, removes only the first occurrence of the given
		/// guid from the collection.  If removeall is true, removes all
		/// occurrences of the guid.
		/// </summary>
		public void Remove( Guid value, bool removeall )
		{
			if( removeall )
			{	// loop until no occurrence is left
				// Each pass rescans from the start, which is O(n²) for many duplicates, but
				// RemoveAt may swap in a new array, so indexes can't be carried from one pass to
				// the next.
				for( ;; )
				{
					int	index = IndexOf( value );

					if( -1 != index )
						RemoveAt( index );
					else
						break;
				}
			}
			else
				Remove( value );
		}

		/// <summary>
		/// Removes the first occurrence of the given guid from the collection.
		/// </summary>
		public void Remove( Guid value )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			int	index = IndexOf( value );

			if( index >= 0 )
				RemoveAt( index );
		}

		/// <summary>
		/// Removes the element at the specified index.
		/// </summary>
		public void RemoveAt( int index )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( index < 0 || index >= count )
				throw new ArgumentOutOfRangeException( "index" );

			// count is decremented first, so count - index below is the number of elements after
			// the removed one.
			count--;

			// Shrinks once use drops below length/1.5; for example, length 12 shrinks to 8 when
			// count falls to 7. The floor of 4 keeps small arrays from reallocating over and over.
			if( count < (int)(items.Length / GROWTH_FACTOR) )
			{	// Make less room. 
				Guid []temp = new Guid[Math.Max( 4, (int)(items.Length / GROWTH_FACTOR) )];

				if( index > 0 )
					Array.Copy( items, 0, temp, 0, index );

				// Copies the tail in one step past the removed slot, closing the gap while the
				// array is moved.
				Array.Copy( items, index + 1, temp, index, count - index );
				items = temp;
			}
			else
				Array.Copy( items, index + 1, items, index, count - index );
		}

        /// <summary>
        /// Trims any empty space in the collection, resizing the underlying
        /// array to be exactly as large as the count.  
        /// </summary>
		public void TrimToSize() 
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( count < items.Length)
				items = ToArray();
		}
		
		/// <summary>
		/// Returns an array containing the collection's Guids, in order.
		/// </summary>
		public Guid[] ToArray()
		{
			if( isreadonly )
				return wrapped.ToArray();
			else
			{
				Guid []copy = new Guid[count];
				Array.Copy( items, 0, copy, 0, count );
				
				return copy;
			}
		}
        
		/// <summary>
		/// Copies the elements of the given collection into this collection,
		/// starting after the last element in the collection.  
		/// </summary>
		public void AddRange( ICollection range )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( count + range.Count > items.Length )
			{	// Make more room. 
				// Grows to at least the needed size; the 1.5 factor applies only when it gives
				// more.
				Guid []temp = new Guid[Math.Max( count + range.Count, (int)(items.Length * GROWTH_FACTOR) )];
				Array.Copy( items, 0, temp, 0, count );
				range.CopyTo( temp, count );
				items = temp;
			}
			else
				range.CopyTo( items, count );

			// range.Count is read again after the copy, so the source must not change size in
			// between.
			count += range.Count;
		}

		/// <summary>
		/// Gets or sets the number of elements the collection can contain.
		/// </summary>
		public int Capacity
		{
			get
			{
				return isreadonly ? wrapped.Capacity : items.Length;
			}
			set
			{
				if( isreadonly )
					throw new NotSupportedException( "Collection is read-only." );

				// Can't drop below count, because that would lose elements; setting it equal to
				// count is the same as TrimToSize.
				if( value < count )
					throw new ArgumentOutOfRangeException( "value" );

				Guid []temp = new Guid[value];
				Array.Copy( items, 0, temp, 0, count );
				items = temp;
			}
		}

		/// <summary>
		/// Creates and returns a shallow copy of the given range of elements [index, index + count] from
		/// the current collection.
		/// </summary>
		public GuidCollection GetRange( int index, int count )
		{
			if( isreadonly )
				return wrapped.GetRange( index, count );
			else
			{
				if( index < 0 )
					throw new ArgumentOutOfRangeException( "index" );

				if( count < 0 )
					throw new ArgumentOutOfRangeException( "count" );

				// this.count is the collection's size; the parameter count hides the field inside
				// this method.
				if( index + count > this.count )
					throw new ArgumentException( "Parameters index and count do not denote a valid range of element in the current GuidCollection." );

				GuidCollection	range = new GuidCollection();
				// Replaces the default 4-slot array with one of exactly the range size.
				range.items = new Guid[count];
				range.count = count;

				Array.Copy( items, index, range.items, 0, count );

				return range;
			}
		}

		/// <summary>
		/// Inserts the given range [index, index + c.Count] into the current collection at the giving index.
		/// </summary>
		public void InsertRange( int index, ICollection c )
		{
			if( isreadonly )
				throw new NotSupportedException( "Collection is read-only." );

			if( index < 0 || index > count )
				throw new ArgumentOutOfRangeException( "index" );

			if( count + c.Count > items.Length )
			{	// We need to make more room, so allocate and fill a new block.
				Guid []temp = new Guid[Math.Max( items.Length + c.Count, (int)(items.Length * GROWTH_FACTOR) )];
				if( index > 0 )
					Array.Copy( items, 0, temp, 0, index );

				c.CopyTo( temp, index );

				if( index < count )
					Array.Copy( items, index, temp, index + c.Count, count - index );

				items = temp;
				count += c.Count;
			}
			else
			{	// We've got room, so shuffle down existing elements as needed.
				// Shifts the tail right by c.Count before filling the gap; in the reverse order,
				// CopyTo would overwrite elements that haven't moved yet.
				Array.Copy( items, index, items, index + c.Count, count - index );
				c.CopyTo( items, index );
				count += c.Count;
			}
		}

		/// <summary>
		/// Returns a read-only wrapper for the current collection.
		/// </summary>
		public GuidCollection ReadOnly()
		{
			// Wrapping a wrapper would only add a layer, so a read-only collection returns itself.
			return isreadonly ? this : new GuidCollection( this );
		}

		/* The set operator methods are adapted from FilterCollection
		 definitions, modified so that they don't mutate the input collections.  */

		/// <summary>
		/// Returns a GuidCollection that contains the union of the guids
		/// in the collections a and b.
		/// </summary>
		public static GuidCollection operator +( GuidCollection a, GuidCollection b )
		{
			return a | b;
		}

		/// <summary>
		/// Copmputes the symmetric difference between the guids in the collections
		/// a and b, i.e. guids that are in a but not in b or in b but not in a.
		/// </summary>
		public static GuidCollection operator ^( GuidCollection a, GuidCollection b )
		{
			// Each side is already free of duplicates, and the union removes any left over.
			return (a - b) | (b - a);
		}

		/// <summary>
		/// Returns a GuidCollection that contains the intersection of the
		/// guids in the collections a and b.
		/// </summary>
		public static GuidCollection operator &( GuidCollection a, GuidCollection b )
		{
			if( a == null )
				a = Empty;

			if( b == null )
				b = Empty;

			// The intersection can't be larger than the smaller input, so this capacity means it
			// never has to grow.
			GuidCollection	intersection = new GuidCollection( Math.Min( a.Count, b.Count ) );
			
			for( int i = 0; i < a.Count; i ++ )
			{
				Guid	filename = a[i];
				// The result never holds duplicates, even when a has them; checking
				// intersection.Contains first makes this O(n²).
				if( !intersection.Contains( filename ) && (-1 != b.IndexOf( filename )) )
					intersection.Add( filename );
			}
			return intersection;
		}

		/// <summary>
		/// Returns a GuidCollection that contains the union of the guids
		/// in the collections a and b.
		/// </summary>
		public static GuidCollection operator |( GuidCollection a, GuidCollection b )
		{
			if( a == null )
				a = Empty;

			if( b == null )
				b = Empty;

			// Sized for the worst case, where no guid appears in both inputs.
			GuidCollection	union = new GuidCollection( a.Count + b.Count );

			for( int i = 0; i < a.Count; i ++ )
			{
				Guid	filename = a[i];
				if( !union.Contains( filename ) )
					union.Add( filename );
			}
			for( int index = 0; index < b.Count; index ++) 
			{
				Guid	filename = b[index];
				if( !union.Contains( filename ) )
					union.Add( filename );
			}
			return union;
		}

		/// <summary>
		/// Returns a GuidCollection that contains all guids in the
		/// collection a that are not contained in the collection b.
		/// </summary>
		public static GuidCollection operator -( GuidCollection a, GuidCollection b )
		{
			if( a == null )
				a = Empty;

			if( b == null )
				b = Empty;

			GuidCollection	filtered = new GuidCollection( a.Count );
			
			for( int i = 0; i < a.Count; i ++ )
			{
				Guid	filename = a[i];
				if( !filtered.Contains( filename ) && (-1 == b.IndexOf( filename )) )
					filtered.Add( filename );
			}
			return filtered;
		}

		/// <summary>
		/// Returns a copy of a if b is empty; otherwise returns the intersection
		/// of a and b.
		/// </summary>
		public static GuidCollection operator *( GuidCollection a, GuidCollection b )
		{
			if( a == null )
				a = Empty;

			if( b == null )
				b = Empty;

			// An empty b means "no filter" here, not "empty intersection", so a is returned
			// unchanged as a writable copy.
			return b.Count == 0 ? (a.Clone() as GuidCollection) : (a & b);
		}
	}
}
