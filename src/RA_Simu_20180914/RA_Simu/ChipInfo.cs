/*
 * Simulates the chip list an alignment reports. DoAlign rebuilds a shared static list from one
 * notch entry plus, with chipping, random chips, and sorts it so the notch comes first.
 * GetChipData reads entries by 1-based index until Reset or the next DoAlign clears the list.
 */
using System;
using System.Collections.Generic;

namespace RA_Simu
{
    public static class ChipInfo
    {
        static List<Chip> chipList = new List<Chip>();
        static Random rnd = new Random();

        public static int DoAlign(int angle, bool rotateOnly, bool withChipping)
        {
            // Next's upper bound is exclusive, so chipping yields 2 to 10 entries in total, the
            // notch included.
            int cnt = withChipping ? rnd.Next(2, 11) : 1;

            chipList.Clear();
            // The requested angle is replaced with a random one in -359999..359999.
            if(rotateOnly) angle = rnd.Next(-359999, 360000);
            for (int i = 0; i < cnt; i++)
            {
                if (i == 0) chipList.Add(new Chip(true, angle));
                else chipList.Add(new Chip(false, 0));
            }
            chipList.Sort();

            return cnt;
        }

        public static void Reset()
        {
            chipList.Clear();
        }

        public static int Count { get { return chipList.Count; } }

        public static bool GetChipData(int index, out int angle, out int depth, out int width)
        {
            // The index is 1-based: 1 is the first sorted entry and Count is the last. An index
            // out of range yields zeros and false.
            if (index < 1 || index > Count)
            {
                angle = depth = width = 0;
                return false;
            }
            angle = chipList[index - 1].Angle;
            depth = chipList[index - 1].Depth;
            width = chipList[index - 1].Width;
            return true;
        }

        private class Chip : IComparable
        {
            int angle, depth, width;

            public Chip(bool isNotch, int baseAngle)
            {
                if (isNotch)
                {
                    angle = baseAngle;
                    depth = 1000;
                    width = 3000;
                }
                else
                {
                    angle = rnd.Next(0, 360000);
                    depth = rnd.Next(10, 1000);
                    width = rnd.Next(10, 1000);
                }
            }
            public int Angle { get { return angle; } }
            public int Depth { get { return depth; } }
            public int Width { get { return width; } }
            public int CompareTo(object obj)
            {
                if(obj is Chip)
                {
                    var objChip = obj as Chip;
                    // The list sorts by descending depth. The notch's fixed depth of 1000 exceeds
                    // every random depth (at most 999), so the notch stays at index 1.
                    return objChip.depth - this.depth;
                }
                return 1;
            }
        }
    }
}
