/*
 * Shuffles a list in place with a Fisher–Yates pass and returns that same list, so calls can be
 * chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TorviVia
{
    public static class CollectionExtensions
    {
        public static IList Shuffle(this IList source)
        {
            Random randomizer = new Random();

            for (int i = source.Count - 1; i > 0; --i)
            {
                // j is drawn from 0..i inclusive; a list with fewer than two items skips the loop
                // and comes back unchanged.
                int j = randomizer.Next(i + 1);

                object tmp = source[i];
                source[i] = source[j];
                source[j] = tmp;
            }
            return source;
        }
    }
}
