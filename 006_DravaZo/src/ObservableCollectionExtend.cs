/*
 * Extension that inserts many items into an observable collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DravaZo
{
	public static class ObservableCollectionExtend
	{
		public static void AddRange<TSource>(this ObservableCollection<TSource> source, IEnumerable<TSource> items)
		{
			foreach (var item in items)
			{
				// Each item goes to the front, so adding [1,2,3] to [9] gives [3,2,1,9].
				source.Insert(0, item);
			}
		}
	}
}
