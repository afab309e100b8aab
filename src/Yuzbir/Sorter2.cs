/*
 * Arranges a hand of stone indexes 0–52 into a two-row layout that puts scoring groups first; 52
 * is the joker and any other index is suit × 13 + rank. sort counts the stones and lists every
 * three-stone run and every three- or four-suit set as a Possible. It then grows Groups of
 * compatible Possibles round by round in a GroupList, keeps the best one, stretches and joins its
 * runs, and splits leftovers into partial runs and sets. sortTwins instead pairs identical stones
 * and lets jokers pair high singles. Both hand their groups to fitToBoard, while possibles, board,
 * originalBoard and groups are instance state that each sort call resets and mutates.
 */
using System;
using System.Collections.Generic;

namespace Yuzbir
{
	public class Sorter2
	{
		#region options

		/// <summary>
		/// Pool of Possible objects reused across sort calls; only the first possibleCount entries
		/// are live, and expand doubles the array and fills the new slots with fresh objects.
		/// </summary>
		Possible[] possibles =
		{
			new Possible()
		};
		/// <summary>
		/// Stone counts per index with joker fill-ins added by sort; used only to list possibles.
		/// </summary>
		sbyte[] board = new sbyte[53];
		/// <summary>
		/// Real stone counts of the hand. sort checks groups against it, then consumes it as stones
		/// are placed, so by the end it holds only the stones still loose.
		/// </summary>
		sbyte[] originalBoard = new sbyte[53];

		public class Result
		{
			public int Score;
			public List<int> OrderedHand = new List<int>();
		}

		GroupList groups = new GroupList();

		#endregion

		#region utils

		/// <summary>
		/// Makes room for one more Possible by doubling when full, so a pool of 1 grows to 2, 4, 8
		/// and so on.
		/// </summary>
		void expand()
		{
			if (possibleCount == possibles.Length)
			{
				var nArr = new Possible[possibles.Length * 2];
				Array.Copy(possibles, 0, nArr, 0, possibleCount);
				possibles = nArr;
				nArr = null;
				for (var i = possibleCount; i < possibles.Length; ++i)
				{
					possibles[i] = new Possible();
				}
			}
		}

		int possibleCount;

		/// <summary>
		/// Records a run of len stones from index start; its score is the sum of rank + 1 over its
		/// stones. For start 16 (row 1, rank 3) and len 3, the values 4, 5 and 6 give 15.
		/// </summary>
		void addRun(int start, int len)
		{
			expand();
			var p = possibles[possibleCount++];
			p.id = possibleCount - 1;
			p.isSet = false;
			p.start = start;
			p.length = len;
			p.score = 0;
			var rank = start % 13 + 1;
			for (var i = 0; i < len; ++i)
			{
				p.score += (rank + i);
			}
		}

		/// <summary>
		/// Adds every three-stone window of a span of len ranks, so a span of 5 gives 3 runs at
		/// offsets 0, 1 and 2. Longer runs are not listed here; sort stretches runs later.
		/// </summary>
		void addRun(int rank, int suit, int len)
		{
			for (var i = 3; i <= Math.Min(3, len); ++i) //only 3 stones
			{
				for (var j = 0; j <= len - i; ++j)
				{
					addRun(rank + j + suit * 13, i);
				}
			}
		}

		/// <summary>
		/// Records a set of one rank, with suits kept in length as a bitmask where bit i stands for
		/// row i; each present row adds rank + 1. Rank 4 with 0b0111 scores 3 × 5 = 15.
		/// </summary>
		void addSet(int rank, int suits)
		{
			expand();
			var p = possibles[possibleCount++];
			p.id = possibleCount - 1;
			p.isSet = true;
			p.start = rank;
			p.length = suits;
			p.score = 0;
			for (var i = 0; i < 4; ++i)
			{
				if ((suits & (1 << i)) != 0)
				{
					p.score += (rank + 1);
				}
			}
		}


		/// <summary>
		/// Lists runs and sets from stoneCounts at copy level 1 and copy level 2, so a hand holding
		/// two of each stone gets its possibles listed twice, once per copy.
		/// </summary>
		void Possibles(sbyte[] stoneCounts)
		{
			//runs
			for (var i = 0; i < 4; ++i)
			{
				// j is the copy level: a span counts only ranks that hold at least j stones.
				for (var j = 1; j <= 2; ++j)
				{
					var index = 0;
					// Spans must start at rank index 10 or lower, since a three-stone run then
					// still ends at rank 12 or below.
					while (index <= 10)
					{
						while (index <= 10 && stoneCounts[i * 13 + index] < j) //skip earlier
						{
							index++;
						}

						var start = index;
						while (index < 13 && stoneCounts[i * 13 + index] >= j) //count
						{
							index++;
						}

						var len = index - start;
						if (len > 2)
						{
							addRun(start, i, len);
						}
					}
				}
			}

			//sets
			for (var i = 0; i < 2; ++i)
			{
				// i is the copy level again: a row counts only if it holds more than i stones of
				// rank j, and a joker fill needs more than i jokers.
				for (var j = 0; j < 13; ++j)
				{
					var has0 = stoneCounts[j] > i;
					var has1 = stoneCounts[j + 13] > i;
					var has2 = stoneCounts[j + 26] > i;
					var has3 = stoneCounts[j + 39] > i;
					var hasJoker = stoneCounts[52] > i;
					if (has0 && has1 && has2 && has3)
					{
						addSet(j, 0b1111);
					}

					if (has0 && has1 && has2)
					{
						addSet(j, 0b0111);
					}

					if (has0 && has1 && has3)
					{
						addSet(j, 0b1011);
					}

					if (has0 && has2 && has3)
					{
						addSet(j, 0b1101);
					}

					if (has1 && has2 && has3)
					{
						addSet(j, 0b1110);
					}

					// With a joker, a set is also listed when exactly two of its three rows are
					// present, the joker standing for the third; the four-row case below needs
					// exactly three present.
					if (hasJoker)
					{
						if ((!has0 && has1 && has2) || (has0 && !has1 && has2) || (has0 && has1 && !has2))
						{
							addSet(j, 0b0111);
						}
					}

					if (hasJoker)
					{
						if ((!has1 && has2 && has3) || (has1 && !has2 && has3) || (has1 && has2 && !has3))
						{
							addSet(j, 0b1110);
						}
					}

					if (hasJoker)
					{
						if ((!has0 && has1 && has3) || (has0 && !has1 && has3) || (has0 && has1 && !has3))
						{
							addSet(j, 0b1011);
						}
					}

					if (hasJoker)
					{
						if ((!has0 && has2 && has3) || (has0 && !has2 && has3) || (has0 && has2 && !has3))
						{
							addSet(j, 0b1101);
						}
					}

					if (hasJoker)
					{
						if ((!has0 && has1 && has2 && has3) || (has0 && !has1 && has2 && has3) || (has0 && has1 && !has2 && has3) ||
						    (has0 && has1 && has2 && !has3))
						{
							addSet(j, 0b1111);
						}
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Scores a hand by pairs: each non-joker stone held twice makes one pair, and a third copy
		/// makes no further pair. Score is the number of pairs, joker pairs included; pairs are
		/// laid out as melds and loose stones as rest.
		/// </summary>
		public Result sortTwins(List<int> stones)
		{
			var pairs = new int[53];
			var pairList = new List<List<int>>();
			var otherList = new List<int>();
			var highests = new int[2];
			int i, s, j;
			for (i = 0; i < stones.Count; ++i)
			{
				s = stones[i];
				j = ++pairs[s];

				if (j == 2 && s != 52)
				{
					pairList.Add(new List<int>()
					{
						s,
						s
					});
				}
			}

			// The two highest singles other than aces are tracked only when jokers are held; each
			// joker is then paired with one of them.
			for (i = 0; (pairs[52] > 0) && (i < stones.Count); ++i)
			{
				s = stones[i];
				if (pairs[s] != 2)
				{
					var rank = s % 13;
					if (rank > highests[0] % 13)
					{
						if (rank > highests[1] % 13)
						{
							highests[0] = highests[1];
							highests[1] = s;
						}
						else
						{
							highests[0] = s;
						}
					}
				}
			}

			for (i = 0; i < pairs.Length; i++)
			{
				// This decrements the joker count on every step. Up to two jokers are paired: one
				// joker with highests[1], two with highests[0] and then highests[1]. A joker whose
				// slot names no single still held (a slot left at its default 0) stays loose.
				if ((pairs[52]--) > 0)
				{
					s = highests[(pairs[52] + 1) % 2];
					if (pairs[s] == 1)
					{
						pairList.Add(new List<int>()
						{
							52,
							s
						});
						// Marks the single as used so the later pairs[i] check does not also list
						// it as loose.
						pairs[s]--;
					}
					else
					{
						otherList.Add(52);
					}
				}

				if (pairs[i] == 1)
				{
					otherList.Add(i);
				}
			}

			var orderedHand = fitToBoard(pairList, new List<List<int>>(), otherList, Table.StoneLayer.StonesPerRow);

			return new Result()
			{
				OrderedHand = orderedHand,
				Score = pairList.Count
			};
		}

		/// <summary>
		/// Score is the total of the chosen group's possible scores after stretching. OrderedHand
		/// is the fitToBoard layout, or null if none fits even with every partial broken up.
		/// </summary>
		public Result sort(List<int> stones)
		{
			var result = new Result();
			possibleCount = 0;
			for (var i = 0; i < 53; ++i)
			{
				originalBoard[i] = 0;
			}

			foreach (var stone in stones)
			{
				originalBoard[stone]++;
			}

			Array.Copy(originalBoard, 0, board, 0, 53);
			// block joker
			var jokerStone = 52;
			// Runs once when at least one joker is held. In each row it scans three-rank windows
			// and, where exactly two are present, adds the missing rank to board so that runs with
			// a joker gap get listed. With ranks 0 and 1 present and rank 2 missing, board gains
			// rank 2 and the scan jumps three ranks.
			for (var jokerCount = 1; jokerCount <= Math.Min(1, (int)board[jokerStone]); ++jokerCount)
			{
				for (var i = 0; i < 4; i++)
				{
					var rowStart = i * 13;
					var j = 0;

					while (j < 11)
					{
						var first = board[rowStart + j];
						var second = board[rowStart + j + 1];
						var third = board[rowStart + j + 2];
						if (first > 0 && second > 0 && third == 0)
						{
							board[rowStart + j + 2]++;
							j += 3;
						}
						else if (first > 0 && second == 0 && third > 0)
						{
							board[rowStart + j + 1]++;
							j += 2;
						}
						else if (first == 0 && second > 0 && third > 0)
						{
							board[rowStart + j]++;
							j += 1;
						}
						else
						{
							j += 1;
						}
					}
				}
			}

			//possibles
			Possibles(board);

			//groups
			groups.clear();
			// Each possible starts as its own one-item group, so for the first possibleCount
			// groups the group index matches the possible id.
			for (var pos = 0; pos < possibleCount; ++pos)
			{
				groups.add(possibles[pos]);
			}

			var start = 0;
			var end = groups.size;
			var groupEnd = 0;

			// Each round merges every single-possible group with every group made in the previous
			// round, held in [start, end), so round n yields groups of n + 1 possibles.
			// checkAndAdd keeps a merge only if its stone use fits originalBoard with jokers
			// covering any excess and no equal group exists from groupEnd on. The loop stops once
			// a round adds nothing.
			for (var z = 0; z < possibleCount; ++z)
			{
				var check = groups.size;
				for (var i = 0; i < possibleCount; ++i)
				{
					for (var j = start; j < end; ++j)
					{
						if (i != j && !groups.items[j].contains(i))
						{
							groups.checkAndAdd(groupEnd, groups.items[i], groups.items[j], originalBoard);
						}
					}
				}

				if (check == groups.size)
				{
					break;
				}

				// groupEnd marks where the newest round's groups begin; only those groups are
				// scored below.
				start = groupEnd = check;
				end = groups.size;
			}

			var bestCount = 0;
			var bestSuitCount = 0;
			Group bestGroup = null;
			// The highest score wins; on a tie the higher suitScore (total run length) wins, and
			// on a full tie the first group found stays.
			for (var i = groupEnd; i < groups.size; ++i)
			{
				var g = groups.items[i];
				var count = g.score;
				var suitCount = g.suitScore;
				if (count > bestCount)
				{
					bestCount = count;
					bestSuitCount = suitCount;
					bestGroup = g;
				}
				else if (count == bestCount && suitCount > bestSuitCount)
				{
					bestCount = count;
					bestSuitCount = suitCount;
					bestGroup = g;
				}
			}

			if (bestGroup != null)
			{
				var bBoard = bestGroup.board;
				// Stretches the best group's runs one rank at a time, trying the high end first,
				// while originalBoard holds copies the group does not yet use; continue skips the
				// low end for that run in the same pass. For a run starting at index 3 with length
				// 3, a free stone at index 6 makes length 4 and adds 7 to its score. Passes repeat
				// until one changes nothing.
				bool modded;
				//추가
				do
				{
					modded = false;
					for (var i = 0; i < bestGroup.size; i++)
					{
						var p = bestGroup.items[i];
						if (!p.isSet)
						{
							var end2 = p.start + p.length - 1;
							// end2 % 13 < 12 stops at the row's last rank, so a run never crosses
							// into the next row.
							if (end2 < 51 && end2 % 13 < 12 && bBoard[end2 + 1] < originalBoard[end2 + 1])
							{
								p.length++;
								p.score += (end2 + 1) % 13 + 1;
								bBoard[end2 + 1]++;
								modded = true;
								continue;
							}

							var start2 = p.start;
							if (start2 > 0 && start2 % 13 > 0 && bBoard[start2 - 1] < originalBoard[start2 - 1])
							{
								p.start--;
								p.length++;
								p.score += (start2 - 1) % 13 + 1;
								bBoard[start2 - 1]++;
								modded = true;
							}
						}
					}
				} while (modded);
			}


			if (bestGroup != null)
			{
				for (var i = 0; i < bestGroup.size; i++)
				{
					var p = bestGroup.items[i];
					if (!p.isSet)
					{
						if (p.start != -1)
						{
							for (var j = 0; j < bestGroup.size; j++)
							{
								var pj = bestGroup.items[j];
								if (p != pj)
								{
									if (!pj.isSet)
									{
										if (pj.start != -1)
										{
											// Runs of one colour that touch end to start are
											// joined into one run, which takes over its score. The
											// absorbed run is marked with start -1 and skipped
											// from then on.
											if (p.start / 13 == pj.start / 13) //suited
											{
												if (p.start + p.length == pj.start)
												{
													p.length = p.length + pj.length;
													p.score += pj.score;
													pj.start = -1;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}


			var ordered = new List<List<int>>();
			if (bestGroup != null)
			{
				for (var i = 0; i < bestGroup.size; ++i)
				{
					var g = bestGroup.items[i];
					if (g.start != -1)
					{
						// Turns each kept possible into stone indexes and takes them out of
						// originalBoard. A stone the hand lacks, whose count drops below zero, was
						// covered by a joker, so it is replaced by 52 and one joker is used
						// instead.
						var l = g.toList(null);
						for (var j = 0; j < l.Count; j++)
						{
							var stone = l[j];
							originalBoard[stone]--;
							if (originalBoard[stone] < 0)
							{
								l[j] = 52;
								originalBoard[52]--;
							}
						}

						result.Score += g.score;
						ordered.Add(l);
					}
				}
			}

			var splitted = new List<List<int>>();
			// Five-rank presence patterns, where bit b stands for rank k + b, marking partials
			// worth keeping together: two adjacent stones, two with a gap, and the three- and
			// four-stone shapes with one gap.
			var setRuns = new int[]
			{
				0b00011,
				0b00101,
				0b01011,
				0b01101,
				0b11011
			};
			// Two passes, so a second copy of each stone can form its own partials.
			for (var i = 0; i < 2; ++i)
			{
				for (var j = 0; j < 4; ++j)
				{
					var k = 0;
					var startP = j * 13;
					while (k < 12)
					{
						var pattern =
							(originalBoard[startP + k] > 0 ? 0b00001 : 0) +
							(originalBoard[startP + k + 1] > 0 ? 0b00010 : 0) +
							(k + 2 < 13 && originalBoard[startP + k + 2] > 0 ? 0b00100 : 0) +
							(k + 3 < 13 && originalBoard[startP + k + 3] > 0 ? 0b01000 : 0) +
							(k + 4 < 13 && originalBoard[startP + k + 4] > 0 ? 0b10000 : 0);
						// Two adjacent stones followed by a two-rank gap and another stone keep
						// only the pair.
						if (pattern == 0b10011)
						{
							pattern = 0b00011;
						}

						for (var l = 0; l < setRuns.Length; ++l)
						{
							if (pattern == setRuns[l])
							{
								var list = new List<int>();
								for (var b = 0; b < 5; ++b)
								{
									if (((pattern) & (1 << b)) != 0)
									{
										list.Add(startP + k + b);
										originalBoard[startP + k + b]--;
									}
									else
									{
										list.Add(-1);
									}
								}

								// Every pattern sets bit 0, so only trailing -1 entries are
								// removed; 0b00011 leaves just the two stones.
								while (list[0] == -1)
								{
									list.RemoveAt(0);
								}

								while (list[list.Count - 1] == -1)
								{
									list.RemoveAt(list.Count - 1);
								}

								// Together with the k++ below, k moves past the partial: pattern
								// 0b01011 at k = 2 keeps 4 entries, and the scan resumes at k = 6.
								k = k + (list.Count - 1);

								splitted.Add(list);
								break;
							}
						}

						k++;
					}
				}
			}

			var rest = new List<int>();
			// Gathers leftover stones of one rank across rows into a partial set when at least two
			// rows still hold that rank, taking one copy per row.
			for (var i = 0; i < 13; ++i)
			{
				for (var j = 0; j < 4; ++j)
				{
					if (originalBoard[j * 13 + i] > 0)
					{
						rest.Add((j * 13 + i));
					}
				}

				if (rest.Count >= 2)
				{
					splitted.Add(rest);
					foreach (var t in rest)
					{
						originalBoard[t]--;
					}

					rest = new List<int>();
				}
				else
				{
					rest.Clear();
				}
			}

			// Sorts partials largest first, counting stones and subtracting one per gap, so a
			// partial of three stones and one gap counts 2. The retry loop below drops partials
			// from the end, so the smallest go first.
			splitted.Sort(delegate(List<int> o1, List<int> o2)
			{
				int size1 = 0;
				foreach (var i in o1)
				{
					if (i != -1)
					{
						size1++;
					}
					else
					{
						size1--;
					}
				}

				int size2 = 0;
				foreach (var i in o2)
				{
					if (i != -1)
					{
						size2++;
					}
					else
					{
						size2--;
					}
				}

				return size2 - size1; //make descending
			});
			var others = new List<int>();
			// Every stone still left, jokers included, becomes a loose stone in index order.
			for (var i = 0; i < 53; ++i)
			{
				for (var j = 0; j < originalBoard[i]; ++j)
				{
					others.Add(i);
				}
			}

			var orderedHand = fitToBoard(ordered, splitted, others, Table.StoneLayer.StonesPerRow);

			// While no layout fits, the last partial is broken up and its stones join the loose
			// ones; once no partials remain, the null layout is returned as it is.
			while (orderedHand == null)
			{
				if (splitted.Count == 0)
				{
					break;
				}

				var splitRevert = new List<int>();
				var last = splitted.Count - 1;
				foreach (var i in splitted[last])
				{
					splitRevert.Add(i);
				}

				splitted.RemoveAt(last);
				foreach (var i in splitRevert)
				{
					if (i != -1)
					{
						others.Add(i);
					}
				}


				orderedHand = fitToBoard(ordered, splitted, others, Table.StoneLayer.StonesPerRow);
			}

			result.OrderedHand = orderedHand;
			return result;
		}

		/// <summary>
		/// Lays the groups out over two rows of stonesPerRow slots, with -1 as an empty slot and a
		/// gap after each group while room is left. Returns null if a group from melds or partials
		/// will not fit. Loose stones go flush right on row 1, and any that do not fit there go
		/// flush right on row 0. With slots 16, row 1 holding 10 and 8 loose stones, required is 2:
		/// 2 go to row 0 and 6 to row 1.
		/// </summary>
		List<int> fitToBoard(List<List<int>> melds, List<List<int>> partials, List<int> rest, int stonesPerRow)
		{
			var rows = new[]
			{
				new List<int>(),
				new List<int>()
			};
			foreach (var o in melds)
			{
				var inserted = false;
				for (var i = 0; i < 2; i++)
				{
					// The first row with room wins, and a -1 gap follows unless the row is now
					// exactly full.
					if (rows[i].Count + o.Count <= stonesPerRow)
					{
						rows[i].AddRange(o);
						if (rows[i].Count < stonesPerRow)
						{
							rows[i].Add(-1);
						}

						inserted = true;
						break;
					}
				}

				if (!inserted)
				{
					return null;
				}
			}

			foreach (var o in partials)
			{
				var inserted = false;
				for (var i = 0; i < 2; i++)
				{
					if (rows[i].Count + o.Count <= stonesPerRow)
					{
						rows[i].AddRange(o);
						if (rows[i].Count < stonesPerRow)
						{
							rows[i].Add(-1);
						}

						inserted = true;
						break;
					}
				}

				if (!inserted)
				{
					return null;
				}
			}

			var required = rows[1].Count + rest.Count - stonesPerRow;
			var remainSpace = stonesPerRow - required - rows[0].Count;
			// Loose stones may spill into row 0 only when no partials are left, which makes sort's
			// retry loop break partials up first.
			if (required > 0)
			{
				if (partials.Count != 0)
				{
					return null;
				}

				while (remainSpace-- > 0)
				{
					rows[0].Add(-1);
				}

				// Row 0 takes the lowest loose stones, and they are removed from the caller's list
				// as well.
				rows[0].AddRange(rest.GetRange(0, required));
				rest.RemoveRange(0, required);
			}

			while (rows[1].Count < stonesPerRow - rest.Count)
			{
				rows[1].Add(-1);
			}

			rows[1].AddRange(rest);

			var result = new List<int>();
			for (var i = 0; i < 2; i++)
			{
				result.AddRange(rows[i]);
				// Pads each row to stonesPerRow so that row 1 always starts at index stonesPerRow.
				while (result.Count < stonesPerRow * (i + 1))
				{
					result.Add(-1);
				}
			}

			return result;
		}

		#region classes

		/// <summary>
		/// A candidate meld. For a run, start is the first stone index and length the stone count;
		/// for a set, start is the rank and length the row bitmask. id is its slot in possibles and
		/// its bit in Group hashes.
		/// </summary>
		public class Possible
		{
			public bool isSet;
			public int start, length, score;
			public int id;

			/// <summary>
			/// Adds one use per stone of this possible to board; for a set, it steps by 13 from the
			/// rank to reach each row.
			/// </summary>
			public void fill(byte[] board)
			{
				if (isSet)
				{
					for (var i = 0; i < 4; ++i)
					{
						if ((length & (1 << i)) != 0)
						{
							board[start + i * 13]++;
						}
					}
				}
				else
				{
					for (var i = 0; i < length; ++i)
					{
						board[start + i]++;
					}
				}
			}

			/// <summary>
			/// Appends the same stone indexes that fill counts, either to l or to a new list when l
			/// is null.
			/// </summary>
			public List<int> toList(List<int> l)
			{
				if (l == null)
				{
					l = new List<int>();
				}

				if (isSet)
				{
					for (var i = 0; i < 4; ++i)
					{
						if ((length & (1 << i)) != 0)
						{
							l.Add(start + i * 13);
						}
					}
				}
				else
				{
					for (var i = 0; i < length; ++i)
					{
						l.Add(start + i);
					}
				}

				return l;
			}
		}

		/// <summary>
		/// A collection of possibles holding their summed score, summed run length (suitScore),
		/// per-stone use in board, and membership bits by id: hash1 for ids 0–63 and hash2 for 64
		/// and up.
		/// </summary>
		public class Group
		{
			public Possible[] items = new Possible[64];
			public int size;
			public byte[] board = new byte[53];
			public int score;
			public int suitScore;

			public long hash1;
			public long hash2;

			public Group()
			{
			}

			public Group(Possible p)
			{
				add(p);
			}

			public Group(params Group[] groups)
			{
				foreach (var g in groups)
				{
					merge(g);
				}
			}

			public void reset()
			{
				size = score = suitScore = 0;
				hash1 = hash2 = 0;
				for (var i = 0; i < 53; ++i)
				{
					board[i] = 0;
				}
			}

			void expand(int required)
			{
				if (size + required > items.Length)
				{
					var nArr = new Possible[items.Length * 2];
					Array.Copy(items, 0, nArr, 0, items.Length);
					items = nArr;
				}
			}

			public void add(Possible p)
			{
				expand(1);
				items[size++] = p;
				score += p.score;
				if (!p.isSet)
				{
					suitScore += p.length;
				}

				p.fill(board);
				if (p.id < 64)
				{
					hash1 |= (1L << p.id);
				}
				else
				{
					hash2 |= 1L << (p.id - 64);
				}
			}

			public void merge(Group o)
			{
				expand(o.size);
				Array.Copy(o.items, 0, items, size, o.size);
				size += o.size;
				score += o.score;
				suitScore += o.suitScore;
				hash1 |= o.hash1;
				hash2 |= o.hash2;
				for (var i = 0; i < 53; ++i)
				{
					board[i] += o.board[i];
				}
			}

			/// <summary>
			/// Two groups are equal when they hold the same possible ids, whatever their order.
			/// </summary>
			public bool equals(Group o)
			{
				if (o == this)
				{
					return true;
				}

				return o.hash1 == hash1 && o.hash2 == hash2;
			}

			/// <summary>
			/// True when this group's ids are exactly the union of o1's and o2's; checkAndAdd uses
			/// this to spot a merge already made.
			/// </summary>
			public bool equalsWith(Group o1, Group o2)
			{
				return hash1 == (o1.hash1 | o2.hash1) && hash2 == (o1.hash2 | o2.hash2);
			}

			/// <summary>
			/// Sums both groups' use of each stone and charges any use beyond org to jokers,
			/// together with jokers used directly, failing once that exceeds org[52]. With one copy
			/// of stone 4 held, one joker, and both groups using stone 4, the excess of 1 still
			/// fits.
			/// </summary>
			public bool validWith(Group g, sbyte[] org)
			{
				var jokerMore = this.board[52] + g.board[52];
				for (var i = 0; i < 52; ++i)
				{
					if (this.board[i] + g.board[i] > org[i])
					{
						jokerMore += this.board[i] + g.board[i] - org[i];
						if (jokerMore > org[52])
						{
							return false;
						}
					}
				}

				return jokerMore <= org[52];
			}

			public bool contains(int id)
			{
				if (id < 64)
				{
					return (hash1 & (1L << id)) != 0;
				}

				return (hash2 & (1L << (id - 64))) != 0;
			}
		}

		/// <summary>
		/// Growable list of groups whose Group objects stay allocated after clear and are reset on
		/// reuse, so a group read before clear may be overwritten afterwards.
		/// </summary>
		public class GroupList
		{
			public Group[] items = new Group[64];
			public int size;

			public void clear()
			{
				size = 0;
			}

			public void add(Possible p)
			{
				if (size == items.Length)
				{
					var nArr = new Group[items.Length * 2];
					Array.Copy(items, 0, nArr, 0, items.Length);
					items = nArr;
				}

				if (items[size] == null)
				{
					items[size] = new Group();
				}

				var group = items[size++];
				group.reset();
				group.add(p);
			}

			/// <summary>
			/// Appends the merge of g1 and g2 when their combined stone use passes validWith and no
			/// group from start onward already holds the same ids; returns whether a group was
			/// added.
			/// </summary>
			public bool checkAndAdd(int start, Group g1, Group g2, sbyte[] org)
			{
				if (g1.validWith(g2, org))
				{
					for (var i = start; i < size; ++i)
					{
						if (items[i].equalsWith(g1, g2))
						{
							return false;
						}
					}

					if (size == items.Length)
					{
						var nArr = new Group[items.Length * 2];
						Array.Copy(items, 0, nArr, 0, items.Length);
						items = nArr;
					}

					if (items[size] == null)
					{
						items[size] = new Group();
					}

					var group = items[size++];
					group.reset();
					group.merge(g1);
					group.merge(g2);
					return true;
				}

				return false;
			}
		}

		#endregion
	}
}
