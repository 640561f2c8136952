/*
 * Splits a list into consecutive chunks of batchSize items, the last one shorter; for example, 7
 * items with size 3 give 3, 3 and 1, and an empty list gives none.
 */
namespace quaritor.Neptune.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class BatchUtils
    {
        public static List<List<T>> CreateBatches<T>(List<T> objs, int batchSize)
        {
            List<List<T>> batches = new List<List<T>>();
            int index = 0;
            while (index < objs.Count)
            {
                batches.Add(objs.Skip(index).Take(batchSize).ToList());
                index += batchSize;
            }
            return batches;
        }
    }
}
