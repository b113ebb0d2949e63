/*
 * Copies part of an array into a new array, or joins arrays end to end into one new array. Every
 * method allocates a fresh result and fills it with Array.Copy, leaving the inputs unchanged.
 */
using System;
using System.Linq;

namespace PokerGameServer
{
    public static class ArrayHelpers
    {
        public static T[] SubArray<T>(T[] arr, int start, int length)
        {
            var b = new T[length];
            Array.Copy(arr, start, b, 0, length);
            return b;
        }

        public static T[] SubArray<T>(T[] arr, int start)
        {
            return SubArray(arr, start, arr.Length - start);
        }

        public static T[] ConcatArrays<T>(params T[][] arrays)
        {
            // Sizing the result to the summed lengths first lets each array be copied once at a
            // running offset; for lengths 2, 0 and 3 the copies start at 0, 2 and 2.
            var combinedArray = new T[arrays.Sum(arr => arr.Length)];
            int offset = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                var array = arrays[i];
                Array.Copy(array, 0, combinedArray, offset, array.Length);
                offset += array.Length;
            }

            return combinedArray;
        }

        public static T[] ConcatArrays<T>(T[] arr1, T[] arr2)
        {
            var combinedArray = new T[arr1.Length + arr2.Length];
            Array.Copy(arr1, 0, combinedArray, 0, arr1.Length);
            Array.Copy(arr2, 0, combinedArray, arr1.Length, arr2.Length);

            return combinedArray;
        }
    }
}
