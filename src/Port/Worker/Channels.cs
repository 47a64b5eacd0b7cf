/*
 * Lists, for each Port.Work.Thread value, the worker thread indices that may run that kind of
 * work. Build picks a layout by processor count and checks that it has one entry per enum member,
 * since ThreadPool.FindRunner indexes the array by the enum value. ThreadPool creates one thread
 * per index up to the highest listed.
 */
using System.Collections.Generic;
using System;

namespace Port.Worker
{
    class Channels
    {
        public readonly int[] data;

        public Channels(params int[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Raises max to the largest index in data and leaves it unchanged when all indices are
        /// smaller.
        /// </summary>
        public void GetMax(ref int max)
        {
            foreach (int c in data)
            {
                if (c > max)
                    max = c;
            }
        }

        internal static Channels[] Build()
        {
            var channels = new List<Channels>();
            if (Environment.ProcessorCount <= 8)
                BuildUpToEight(channels);
            else
                BuildOverEight(channels);
            if (channels.Count != Enum.GetNames(typeof(Port.Work.Thread)).Length)
                throw new Exception("Illegal thread channel building");
            return channels.ToArray();
        }

        private static void BuildUpToEight(List<Channels> channels)
        {
            channels.Add(new Channels(new int[] { 0, 1 }));
            channels.Add(new Channels(new int[] { 2 }));
            channels.Add(new Channels(new int[] { 3, 4 }));
            channels.Add(new Channels(new int[] { 5 }));
            // The last channel also uses threads 1 and 4 from earlier channels; this layout needs
            // nine threads, 0 to 8.
            channels.Add(new Channels(new int[] { 6, 7, 8, 1, 4 }));
        }

        private static void BuildOverEight(List<Channels> channels)
        {
            channels.Add(new Channels(new int[] { 0, 1, 2 }));
            channels.Add(new Channels(new int[] { 3, 4 }));
            channels.Add(new Channels(new int[] { 5, 6 }));
            channels.Add(new Channels(new int[] { 7 }));
            // Here the last channel also uses threads 2, 4 and 6; this layout needs thirteen
            // threads, 0 to 12.
            channels.Add(new Channels(new int[] { 8, 9, 10, 11, 12, 2, 4, 6 }));
        }
    }
}
