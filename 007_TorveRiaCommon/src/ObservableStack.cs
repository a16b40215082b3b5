/*
 * Keeps items newest-first: Push inserts at index 0 and, when a positive limit is set, trims the
 * oldest items from the end, returning what was dropped.
 */
using System.Collections.ObjectModel;

namespace TorveRia.Common
{
	public class ObservableStack<T> : ObservableCollection<T>
	{
		int _limit = 0;
		public ObservableStack(int limit = 0)
		{
			// Zero or negative means no limit.
			_limit = limit > 0 ? limit : 0;
		}

		public int Limit => _limit;

		public IReadOnlyList<T> SetLimit(int limit)
		{
			_limit = limit > 0 ? limit : 0;
			return TrimToLimit();
		}

		public T? Push(T item)
		{
			Insert(0, item);
			var removed = TrimToLimit();
			return removed.Count > 0 ? removed[0] : default;
		}

		/// <summary>
		/// Throws when empty, since index 0 is read unchecked.
		/// </summary>
		public T Pop()
		{
			var value = this[0];
			RemoveAt(0);
			return value;
		}

		private IReadOnlyList<T> TrimToLimit()
		{
			if (_limit <= 0 || Count <= _limit)
				return Array.Empty<T>();

			var removed = new List<T>();
			while (Count > _limit)
			{
				removed.Add(Items[Count - 1]);
				RemoveAt(Count - 1);
			}

			return removed;
		}
	}
}
