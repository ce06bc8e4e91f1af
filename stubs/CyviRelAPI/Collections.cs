// Stand-in for the document server's API (CyviRelAPI): the collection base that the API's lists share
// (1-based indexer, Count, Add(-1, item) appends, Remove(index), foreach).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyviRelAPI
{
	/// <summary>A 1-based list as the server's API hands out.</summary>
	public class ApiCollection<T> : IEnumerable<T>
	{
		internal readonly List<T> Items = new List<T>();

		public ApiCollection()
		{
		}

		internal ApiCollection(IEnumerable<T> items)
		{
			if (items != null)
				this.Items.AddRange(items);
		}

		public int Count => this.Items.Count;

		public T this[int index]
		{
			get
			{
				if (index < 1 || index > this.Items.Count)
					throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range (1..{this.Items.Count}).");
				return this.Items[index - 1];
			}
			set
			{
				if (index < 1 || index > this.Items.Count)
					throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range (1..{this.Items.Count}).");
				this.Items[index - 1] = value;
			}
		}

		/// <summary>Adds the item at the 1-based index; -1 appends.</summary>
		public virtual void Add(int index, T item)
		{
			if (index == -1 || index > this.Items.Count)
				this.Items.Add(item);
			else
				this.Items.Insert(Math.Max(0, index - 1), item);
		}

		/// <summary>Removes the item at the 1-based index.</summary>
		public virtual void Remove(int index)
		{
			if (index < 1 || index > this.Items.Count)
				throw new ArgumentOutOfRangeException(nameof(index));
			this.Items.RemoveAt(index - 1);
		}

		public void RemoveAll()
		{
			this.Items.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return this.Items.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
