/*
 * Checks whether a hand of tiles can be laid out as valid groups. Tiles are ints: value / 13 is
 * the color, value % 13 the number, 52 is a wildcard counted as a joker, and -1 marks an empty
 * slot. OkeyCheck recursively splits a contiguous slice into consecutive runs or sets.
 * OkeyCheck2.CanFinishGame instead cuts a 30-slot board into groups at the -1 gaps, sorts each
 * group and tests it as a run or a set by its colors. CheckDoubles separately tests that every
 * tile value is matched by another copy or by a 52.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Yuzbir.Table
{
    /// <summary>
    /// Recursive checker that tries to cover a contiguous slice of tiles with back-to-back groups
    /// of three or more, each a run or a set.
    /// </summary>
    public class OkeyCheck
    {
        //Ayni sayi, farkli renk kontrol
        static private bool CheckSet(int[] myStones, int i, int j)
        {
            // Accepts only 3 or 4 tiles (j - i of 2 or 3); the reference number comes from the
            // first non-52 tile, so a slice made only of 52s keeps number 0 and passes every test.
            int number = 0;
            if (j - i < 2 || j - i > 3)
                return false;
            for (int x = i; x <= j; x++)
                if (myStones[x] != 52)
                {
                    number = myStones[x] % 13;
                    break;
                }
            // Two identical non-52 values in the slice (same color and same number) reject it,
            // while 52s may repeat.
            for (int x = i; x < j; x++)
            {
                if (myStones[x] != 52)
                {
                    for (int y = x + 1; y <= j; y++)
                        if (myStones[x] == myStones[y])
                            return false;
                }
            }

            // Every non-52 tile must share the reference number: for example 3, 16, 29 all give 3
            // by % 13 and pass.
            for (int x = i + 1; x <= j; x++)
            {
                if (myStones[x] != 52)
                {
                    if (number != myStones[x] % 13)
                        return false;
                }
            }

            return true;
        }

        //Ardisik dizi kontrol
        static private bool CheckRun(int[] myStones, int i, int j, int okey)
        {
            // Needs at least 3 tiles; the first non-52 tile becomes the anchor and i moves to its
            // index, so leading 52s are left out of the offsets below.
            int baslangic = 0;
            int sira = 0;
            if (j - i < 2)
                return false;
            for (int x = i; x <= j; x++)
            {
                if (myStones[x] != 52)
                {
                    baslangic = myStones[x];
                    i = x;
                    break;
                }
            }
            int deg = baslangic;
            for (int x = i + 1; x <= j; x++)
            {
                int deger = myStones[x];
                if (myStones[x] != 52)
                {
                    // All non-52 tiles must share the anchor's color (value / 13).
                    if (baslangic / 13 != deger / 13)
                        return false;
                    // The first later tile fixes the direction: ascending if higher, descending
                    // otherwise, except that an anchor with number 0 followed by a tile at least
                    // 10 higher is compared as if it were 13, so 0, 12, 11 is checked as 13, 12,
                    // 11.
                    if (sira == 0)
                    {
                        if (baslangic % 13 == 0 && deger - baslangic >= 10)
                        {
                            sira = -1;
                            deg += 13;
                        }
                        else if (deger - baslangic > 0)
                            sira = 1;
                        else
                            sira = -1;
                    }

                    // The tile's position offset from the anchor must equal its value offset in
                    // the chosen direction, so 52s fill the gaps they sit in: 0, 1, 52, 3 gives 1
                    // == 1 and then 3 == 3.
                    if (x - i != (sira) * (deger - deg))
                    {
                        // A mismatch is forgiven only on the last tile, when it has number 0 and
                        // the tile before it has number 12, is 52 or equals okey; for example 10,
                        // 11, 12, 0 fails the offset test at the end but is accepted here.
                        if (x == j)
                        {
                            if (deger % 13 == 0)
                            {
                                if (myStones[x - 1] % 13 == 12 || myStones[x - 1] == 52 || myStones[x - 1] == okey)
                                    return true;
                            }
                        }
                        return false;
                    }
                }
            }
            return true;
        }

        //En az 3 tas birlikte dogru sirali mi
        static private bool CheckGroup(int[] board, int i, int j, int okey)
        {
            return CheckRun(board, i, j, okey) || CheckSet(board, i, j);
        }

        //Tum taslar dogru gruplara ayriliyor mu
        static private bool Check(int[] board, int i, int j, int okey)
        {
            // A one-tile slice passes only when that tile is 52.
            if (j - i == 0 && board[i] == 52)
                return true;

            if (j - i < 2)
                return false;

            // Tries each first group i..a of at least three tiles; when two or fewer tiles would
            // remain after a, a jumps to j so the whole slice is tried as one group instead of
            // leaving a remainder too short to stand. For i = 0, j = 6: a = 2 and a = 3 are tried
            // with a recursive check of the rest, then a = 4 becomes 6.
            for (int a = i + 2; a <= j; a++)
            {
                if (j - a <= 2)
                    a = j;
                if (CheckGroup(board, i, a, okey))
                {
                    if (a == j)
                        return true;
                    if (Check(board, a + 1, j, okey))
                        return true;
                }
            }
            return false;
        }
    }

    public class OkeyCheck2
    {
        /// <summary>
        /// Groups come from MakeGroups; each is sorted, which puts 52s last because 52 exceeds
        /// every other value, as CheckTwins and CheckPers require. A group whose non-52 tiles span
        /// several colors must be a set, and a single-colored one must be a run.
        /// </summary>
        public static bool CanFinishGame(int[] board)
        {
            List<int> hand = board.ToList();
            List<List<int>> groups = new List<List<int>>();
            if (!MakeGroups(hand, groups))
                return false;

            foreach (List<int> group in groups)
            {
                group.Sort();
                if (!IsGroupSameColor(group) && !CheckTwins(group))
                    return false;
                if (IsGroupSameColor(group) && !CheckPers(group))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The counting skips -1 slots and 52s; each value that occurs exactly once uses up one 52,
        /// and the hand fails when a single is left without one. Values seen two or more times pass
        /// as they are, so 5, 5, 7, 52 is accepted with the 52 covering the 7.
        /// </summary>
        public static bool CheckDoubles(int[] board)
        {
            int jokerCount = 0;
            foreach (int item in board)
            {
                if (item == 52)
                {
                    jokerCount++;
                }
            }

            int cnt = 0;
            int len = board.Length;
            Dictionary<int, int> count = new Dictionary<int, int>();

            while (cnt < len)
            {
                if (board[cnt] == -1 || board[cnt] == 52)
                {
                    cnt++;
                    continue;
                }
                if (count.ContainsKey(board[cnt]) == true)
                {
                    count[board[cnt]] = count[board[cnt]] + 1;
                }
                else
                {
                    count.Add(board[cnt], 1);
                }
                cnt++;
            }
            foreach (var item in count)
            {
                if (item.Value == 1)
                {
                    if (jokerCount > 0)
                    {
                        jokerCount--;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the board as two rows, slots 0–14 and 15–29, so it needs at least 30 entries; each
        /// unbroken stretch of non -1 slots within a row becomes a group, and no group crosses from
        /// one row to the other.
        /// </summary>
        private static bool MakeGroups(List<int> hand, List<List<int>> groups)
        {
            int start, i;
            for (start = 0; start < 15; start++)
            {
                if (hand[start] != -1)
                {
                    int preStart = start;
                    for (i = start + 1; i < 15; i++)
                    {
                        if (hand[i] == -1)
                            break;
                    }
                    int end = i - 1;
                    // start jumps to the -1 slot that ended the stretch, or to the row end, and
                    // the loop's increment then moves past it.
                    start = i;
                    List<int> group = new List<int>();
                    for (int j = preStart; j < end + 1; j++)
                        group.Add(hand[j]);

                    // In the first row a stretch of one or two tiles is dropped if it holds only
                    // 52s and fails the hand otherwise.
                    if (group.Count < 3)
                    {
                        for (int j = 0; j < group.Count; j++)
                        {
                            if (group[j] != 52)
                                return false;
                        }
                    }
                    else
                        groups.Add(group);
                }
            }

            for (start = 15; start < 30; start++)
            {
                if (hand[start] != -1)
                {
                    int preStart = start;
                    for (i = start + 1; i < 30; i++)
                    {
                        if (hand[i] == -1)
                            break;
                    }
                    int end = i - 1;
                    start = i;
                    List<int> group = new List<int>();
                    for (int j = preStart; j < end + 1; j++)
                        group.Add(hand[j]);

                    // In the second row any stretch shorter than three fails, even one made of
                    // 52s.
                    if (group.Count < 3)
                    {
                        return false;
                    }
                    else
                        groups.Add(group);
                }
            }
            return true;
        }

        private static bool IsGroupSameColor(List<int> group)
        {

            // Colors are compared against the first tile, which after the caller's sort is the
            // smallest value; 52s never break the match.
            int actualColor = group[0] / 13;

            foreach (int item in group)
                if (item != 52 && item / 13 != actualColor)
                    return false;

            return true;
        }

        private static int GetRealNo(int no)
        {
            // Maps the 0–12 number within a color to 1–13, e.g. 14 gives 2.
            return no % 13 + 1;
        }

        public static bool CheckTwins(List<int> oldGroup)
        {
            // Works on a copy so the caller's group keeps its 52s.
            List<int> group = new List<int>(oldGroup.Count);
            oldGroup.ForEach(item => { group.Add(item); });

            if (group.Count < 3)
                return false;

            int jokerCount = 0;
            foreach (int item in group)
            {
                if (item == 52)
                {
                    jokerCount++;
                }
            }
            // Removing jokerCount items from the end strips exactly the 52s only because the group
            // is sorted with 52s last.
            if (jokerCount > 0)
            {
                for (int i = 0; i < jokerCount; i++)
                {
                    group.RemoveAt(group.Count - 1);
                }
            }

            // One real tile with two 52s is accepted as a set at once.
            if (group.Count == 1 && jokerCount == 2)
                return true;

            // Four or fewer tiles, jokers included, are allowed.
            if (oldGroup.Count > 4)
                return false;

            int realNo = GetRealNo(group[0]);
            // Each remaining tile must show the first tile's number and differ from its neighbor;
            // sorting puts identical tiles side by side, so this rejects any duplicate: 3, 16, 29
            // passes, 3, 3, 16 does not.
            for (int i = 1; i < group.Count; i++)
            {
                if (GetRealNo(group[i]) == realNo && group[i - 1] != group[i])
                    continue;
                return false;
            }
            return true;
        }

        public static bool CheckPers(List<int> oldGroup)
        {
            // Copies the group and strips its trailing 52s as CheckTwins does; there is no length
            // check here, since MakeGroups only adds groups of three or more.
            List<int> group = new List<int>(oldGroup.Count);
            oldGroup.ForEach(item => { group.Add(item); });

            int jokerCount = 0;
            foreach (int item in group)
            {
                if (item == 52)
                {
                    jokerCount++;
                }
            }
            if (jokerCount > 0)
            {
                for (int i = 0; i < jokerCount; i++)
                {
                    group.RemoveAt(group.Count - 1);
                }
            }

            if (group.Count == 1 && jokerCount == 2)
                return true;

            // oneAtHead marks a smallest tile with number 1, which may instead count as coming
            // after 13.
            bool oneAtHead = GetRealNo(group[0]) == 1;
            bool isRun = true;
            // Walks neighbor differences of the sorted values: 1 is fine, 2 uses one 52, 3 uses
            // two, and 0 or any larger gap ends the run; 52s still unused at the end are not
            // placed. For example 4, 6, 52 passes by spending the 52 on the gap.
            for (int i = 0; i < group.Count - 1; i++)
            {
                if (!isRun)
                    break;
                int diff = group[i + 1] - group[i];

                if (diff > 1)
                {
                    if (diff == 2 && jokerCount > 0)
                    {
                        jokerCount--;
                    }
                    else if (diff == 3 && jokerCount > 1)
                    {
                        jokerCount -= 2;
                    }
                    else
                    {
                        isRun = false;
                    }
                }
                else if (diff == 0)
                {
                    isRun = false;
                }
            }

            // On failure with a 1 at the head, that tile is moved to the end as value + 13 and the
            // walk repeats: 0, 11, 12 first fails on a gap of 11, then 11, 12, 13 passes.
            if (oneAtHead && !isRun)
            {
                int value = group[0] + 13;
                group.RemoveAt(0);
                group.Add(value);
                isRun = true;
                for (int i = 0; i < group.Count - 1; i++)
                {
                    if (!isRun)
                        break;
                    int diff = group[i + 1] - group[i];

                    if (diff > 1)
                    {
                        if (diff == 2 && jokerCount > 0)
                        {
                            jokerCount--;
                        }
                        else if (diff == 3 && jokerCount > 1)
                        {
                            jokerCount -= 2;
                        }
                        else
                        {
                            isRun = false;
                        }
                    }
                    else if (diff == 0)
                    {
                        isRun = false;
                    }
                }
            }
            return isRun;
        }
    }
}
