/*
 * Flattens a sequence of arrays into one new array, keeping the order of the arrays and of the
 * elements inside each one.
 */
using System.Collections.Generic;

namespace BravoTo.Module.NDI.Helpers
{
    public static class ListArrayFunctions
    {
        public static T[] ConcatenateArrays<T>(IEnumerable<T[]> arrays)
        {
            var resultArray = new List<T>();

            foreach (var array in arrays)
            {
                resultArray.AddRange(array);
            }

            return resultArray.ToArray();
        }
    }
}
