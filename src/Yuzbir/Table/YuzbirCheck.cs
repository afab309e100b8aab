/*
 * Validates and scores tile groups. A tile is an int whose value % 13 is its number and value / 13
 * its color, and 52 is a wildcard that can fill any position. RunCheck accepts ascending
 * same-color runs of 3 to 13, SetCheck same-number groups of 3 or 4 distinct tiles, and
 * DoubleCheck pairs. CalculateValuesOf scores a group as a set if it is one, otherwise as a run,
 * counting each tile as number + 1.
 */
using System;
using System.Linq;

namespace Yuzbir.Table
{
    public class YuzbirCheck
    {
        public static bool RunCheck(int[] group)
        {
            if (group.Length > 13)
            {
                return false;
            }
            if (group.Length < 3)
            {
                return false;
            }
            var numbers = new int[group.Length];
            Array.Copy(group, numbers, group.Length);
            // Only the first non-wild tile fixes the expected numbers: tile i must equal its
            // number minus its own index plus i, so {2,3,52,5} passes with the wild standing for
            // 4. The run must also stay within numbers 0 to 12.
            for (var base_i = 0; base_i < group.Length; base_i++)
            {
                if (group[base_i] != 52)
                {
                    var base_no = GetRealNo(group[base_i]);
                    for (var i = 0; i < numbers.Length; i++)
                    {
                        numbers[i] = base_no - base_i + i;
                        if (group[i] != 52 && GetRealNo(group[i]) != numbers[i])
                        {
                            return false;
                        }
                    }
                    if (numbers[0] < 0)
                    {
                        return false;
                    }
                    if (numbers[numbers.Length - 1] <= 12)
                    {
                        break;
                    }
                    return false;
                }
            }
            // Every non-wild tile must share the first one's color; a group of only wilds passes
            // both loops.
            var lastColor = -1;
            for (var i = 0; i < group.Length; i++)
            {
                if (group[i] != 52)
                {
                    if (lastColor == -1)
                    {
                        lastColor = GetColor(group[i]);
                    }
                    if (GetColor(group[i]) != lastColor)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        public static bool SetCheck(int[] group)
        {
            // Sorting moves 52s behind smaller values, so removing okeyCount items from the end
            // strips the wilds before the number check.
            group = group.OrderBy(x => x).ToArray();
            var okeyCount = GetOkeyCount(group);
            if (group.Length > 4)
            {
                return false;
            }
            if (group.Length < 3)
            {
                return false;
            }
            if (okeyCount > 0)
            {
                var un_okey = group.ToList();
                un_okey.RemoveRange(group.Length - okeyCount, okeyCount);
                group = un_okey.ToArray();
            }
            if (group.Length == 1 && okeyCount == 2)
            {
                return true;
            }
            var base_no = GetRealNo(group[0]);
            var i = 1;
            // Remaining tiles must share one number and neighbours must differ, which rejects the
            // same tile twice: {1,14,27} passes, {1,1,14} fails.
            while (i < group.Length)
            {
                if (GetRealNo(group[i]) == base_no && group[i - 1] != group[i])
                {
                    i++;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        public static bool DoubleCheck(int[] group)
        {
            // True for two tiles when either is 52 or both are equal; any other length fails.
            if (group.Length != 2 || (group[0] != 52 && group[1] != 52) && group[0] != group[1])
            {
                return false;
            }
            return true;
        }
        public static int CalculateValuesOf(int[] group)
        {
            if (SetCheck(group))
            {
                for (var i = 0; i < group.Length; i++)
                {
                    if (group[i] != 52)
                    {
                        // A set scores number + 1 times its size: {5,18,31} gives 6 * 3 = 18.
                        return (GetRealNo(group[i]) + 1) * group.Length;
                    }
                }
                return 0;
            }
            if (RunCheck(group))
            {
                var leadingWilds = 0;
                var trailingWilds = 0;
                if (group[0] == 52)
                {
                    while (group[leadingWilds] == 52)
                    {
                        leadingWilds++;
                    }
                }
                if (group[group.Length - 1] == 52)
                {
                    while (group[group.Length - 1 - trailingWilds] == 52)
                    {
                        trailingWilds++;
                    }
                }
                // A run scores as an arithmetic series, (first value + last value) * size / 2,
                // with leading and trailing wilds extending the ends: {2,3,52} counts as 3, 4, 5
                // and gives 12.
                return (int)((GetRealNo(group[leadingWilds] - leadingWilds) + 1 + GetRealNo(group[group.Length - 1 - trailingWilds]) + trailingWilds + 1) * group.Length / 2f);
            }
            return 0;
        }
        public static int CalculateValuesOfDouble(int[] group)
        {
            if (!DoubleCheck(group))
            {
                return 0;
            }
            for (var i = 0; i < 2; i++)
            {
                if (group[i] != 52)
                {
                    // A pair scores its non-wild number + 1, doubled; two wilds score 0.
                    return (GetRealNo(group[i]) + 1) * 2;
                }
            }
            return 0;
        }
        private static int GetOkeyCount(int[] group)
        {
            var counter = 0;
            for (var i = 0; i < group.Length; i++)
            {
                if (group[i] == 52)
                {
                    counter++;
                }
            }
            return counter;
        }
        private static int GetRealNo(int num) => num % 13;
        private static int GetColor(int num) => num / 13;
    }
}
