/*
 * Searches a list of numbers for subsets whose sum lands nearest a target and returns them ranked
 * by distance. FindCombinations drops zero, NaN and infinite entries, remembers each survivor's
 * 1-based position, and hands the compacted arrays to one of two paths. Without reuse,
 * NoRepeatFind repeatedly asks BruteForceFind or MeetInTheMiddleFind for the single best subset of
 * the values still available and removes its members, so the groups it returns are disjoint. With
 * reuse, RepeatFind sorts the values and runs a recursive DFS that builds non-decreasing multisets
 * and keeps only those tied for the best difference. Groups carry their positions as a
 * comma-joined string, which NoRepeatFind parses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelMergePlugin
{
    /// <summary>
    /// One candidate group: its values, their source positions joined by commas, and its distance
    /// from the target, fixed at construction.
    /// </summary>
    public class NumberCombination
    {
        public List<double> Numbers { get; set; }
        public double Sum { get; set; }
        public double Difference { get; set; }
        public string Indices { get; set; } // e.g. "1,2,5"
        
        /// <summary>
        /// Sum and Difference are computed once from the list passed in, so later edits to Numbers
        /// do not update them.
        /// </summary>
        public NumberCombination(List<double> numbers, string indices, double target)
        {
            this.Numbers = numbers;
            this.Indices = indices;
            this.Sum = numbers.Sum();
            this.Difference = Math.Abs(this.Sum - target);
        }
    }

    public static class NumberCruncher
    {
        /// <summary>
        /// Tolerance used when comparing differences and widening search bounds, so sums that
        /// differ only by rounding still count as ties.
        /// </summary>
        private const double Epsilon = 1e-9; // Floating point tolerance

        /// <summary>
        /// Outcome of a search: the ranked groups, a count in TotalChecked whose meaning depends on
        /// which search filled it, a user-facing message and a success flag.
        /// </summary>
        public class CrunchResult
        {
            public List<NumberCombination> Combinations { get; set; }
            public int TotalChecked { get; set; }
            public string Message { get; set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// Finds combinations of numbers that sum closest to target.
        /// Zero, NaN and infinite values are ignored.
        /// - allowRepeat: values may be reused (DFS search)
        /// - otherwise: repeatedly picks the best group from the values not yet used
        /// </summary>
        public static CrunchResult FindCombinations(double[] values, double target, int maxResults = 0, bool allowRepeat = false)
        {
            var result = new CrunchResult();
            
            var validNumbers = new List<double>();
            var originalIndices = new List<int>();

            // Example: {3, 0, NaN, 5} yields validNumbers {3, 5} and originalIndices {1, 4}; the
            // positions travel with the values so results can report where each number came from.
            for (int i = 0; i < values.Length; i++)
            {
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]) || values[i] == 0) continue; 
                
                validNumbers.Add(values[i]);
                originalIndices.Add(i + 1); // 1-based
            }

            // Failure is reported in the result rather than thrown, so callers must check Success
            // before reading Combinations, which stays null here.
            if (validNumbers.Count == 0)
            {
                result.Success = false;
                result.Message = "没有有效的数值。";
                return result;
            }

            int n = validNumbers.Count;
            double[] v = validNumbers.ToArray();
            int[] idxMap = originalIndices.ToArray();

            // Both paths receive only the filtered values; idxMap lets them translate array slots
            // back to 1-based input positions.
            if (allowRepeat)
            {
                return RepeatFind(v, idxMap, target, maxResults);
            }
            else
            {
                return NoRepeatFind(v, idxMap, target, maxResults);
            }
        }

        /// <summary>
        /// Greedy partitioning: each round solves for the single closest subset of the remaining
        /// values and removes its members, so no input position appears in two returned groups.
        /// </summary>
        private static CrunchResult NoRepeatFind(double[] v, int[] indices, double target, int maxResults)
        {
            var result = new CrunchResult();
            var allCombinations = new List<NumberCombination>();
            
            // Track used indices
            var usedIndices = new HashSet<int>();
            // The set holds the array slots still available for selection; it starts full and
            // shrinks as groups are taken.
            for(int i=0; i<v.Length; i++) usedIndices.Add(i);

            // Limit maximum iterations to 500 (or length)
            int maxIter = Math.Min(v.Length, 500);
            
            // Neither solver returns the empty subset, so each round removes at least one slot and
            // v.Length rounds are enough to use up every value; the 500 cap bounds the work on
            // long inputs.
            for(int loop = 0; loop < maxIter && usedIndices.Count > 0; loop++)
            {
                // Construct subset
                var currentIndices = usedIndices.ToList();
                currentIndices.Sort(); // Keep original position order
                
                // sub_v and sub_indices hold the remaining values and their 1-based positions,
                // aligned element for element.
                double[] sub_v = new double[currentIndices.Count];
                int[] sub_indices = new int[currentIndices.Count];
                for(int i=0; i<currentIndices.Count; i++)
                {
                    int realIdx = currentIndices[i];
                    sub_v[i] = v[realIdx];
                    sub_indices[i] = indices[realIdx];
                }

                // Passing maxResults of 1 makes each solver sort and trim its list, so element 0
                // is its closest subset.
                CrunchResult foundInSub;
                
                // Select strategy
                if (sub_v.Length <= 22) 
                {
                    // Brute Force for small leftovers (up to 22 elements, ~4M subsets)
                    foundInSub = BruteForceFind(sub_v, sub_indices, target, 1);
                }
                else
                {
                    // Use MITM for larger leftovers
                    foundInSub = MeetInTheMiddleFind(sub_v, sub_indices, target, 1);
                }

                // An empty or failed sub-search ends the partitioning early; groups found in
                // earlier rounds are still returned.
                if (!foundInSub.Success || foundInSub.Combinations.Count == 0)
                {
                    break; // No more combinations possible
                }

                var best = foundInSub.Combinations[0];
                allCombinations.Add(best);
                
                // Remove used indices
                if (!string.IsNullOrEmpty(best.Indices))
                {
                    // The chosen group's positions come back only as text, so they are parsed and
                    // mapped to array slots by scanning indices. Example: with indices {1, 4, 7}
                    // and best.Indices 4,7, slots 1 and 2 leave the set, leaving only slot 0 for
                    // the next round.
                    var chosenIdxStrs = best.Indices.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    foreach(var str in chosenIdxStrs)
                    {
                        if (int.TryParse(str, out int idxVal))
                        {
                            // Find array index in v
                            for(int i=0; i<indices.Length; i++)
                            {
                                // The Contains check skips a slot already removed; because
                                // positions are unique, each token matches at most one slot.
                                if (indices[i] == idxVal && usedIndices.Contains(i)) // Match original 1-based index
                                {
                                    usedIndices.Remove(i);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            
            if (allCombinations.Count == 0)
            {
                result.Success = false;
                result.Message = "没有找到符合条件的组合。";
                return result;
            }
            
            // Groups are reordered by closeness, so the first-found group need not stay first;
            // TotalChecked here counts groups, not subsets examined.
            allCombinations.Sort((a,b) => a.Difference.CompareTo(b.Difference));
            result.TotalChecked = allCombinations.Count;
            
            // A maxResults of zero or less means no trimming.
            if (maxResults > 0 && allCombinations.Count > maxResults)
            {
                result.Combinations = allCombinations.Take(maxResults).ToList();
                result.Message = $"共找到 {allCombinations.Count} 组不重复组合，显示最接近的前 {maxResults} 组。";
            }
            else
            {
                result.Combinations = allCombinations;
                result.Message = $"共找到 {allCombinations.Count} 组不重复组合。";
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Enumerates every non-empty subset by treating the counter as a bitmask, so work and
        /// memory grow as 2^n; with 22 values that is 4,194,303 NumberCombination objects built
        /// before sorting.
        /// </summary>
        private static CrunchResult BruteForceFind(double[] v, int[] indices, double target, int maxResults)
        {
            var result = new CrunchResult();
            int n = v.Length;
            
            // 1 << n subsets
            long total = 1L << n; 
            var allCombinations = new List<NumberCombination>();

            // Iterate 1 to 2^n - 1
            for (long i = 1; i < total; i++)
            {
                double sum = 0;
                var currentGroup = new List<double>();
                var currentIndices = new List<int>();

                // Bit k of i selects v[k]. Example: i = 5 (binary 101) picks v[0] and v[2], and
                // their positions are joined in that order.
                long temp = i;
                int bitIdx = 0;
                while (temp > 0)
                {
                    if ((temp & 1) == 1)
                    {
                        sum += v[bitIdx];
                        currentGroup.Add(v[bitIdx]);
                        currentIndices.Add(indices[bitIdx]);
                    }
                    temp >>= 1;
                    bitIdx++;
                }

                allCombinations.Add(new NumberCombination(currentGroup, string.Join(",", currentIndices), target));
            }
            
             // The best subset is found by sorting the whole list and taking its head; List.Sort
             // is unstable, so tied subsets have no guaranteed order.
             allCombinations.Sort((a, b) => a.Difference.CompareTo(b.Difference));
             
             if (maxResults > 0 && allCombinations.Count > maxResults) {
                result.Combinations = allCombinations.Take(maxResults).ToList();
                // TotalChecked reports all 2^n − 1 subsets even when only maxResults are returned.
                result.TotalChecked = allCombinations.Count;
                result.Message = $"共找到 {allCombinations.Count} 个组合，显示最接近的前 {maxResults} 个。";
            }
            else {
                result.Combinations = allCombinations;
                result.TotalChecked = allCombinations.Count;
                result.Message = $"共找到 {allCombinations.Count} 个组合。";
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Meet-in-the-Middle algorithm for larger inputs.
        /// Splits array into two halves, computes all subset sums for each, 
        /// then for each right-half sum, binary-searches the left half for the 
        /// closest match. Time: O(2^(n/2) * n/2), Space: O(2^(n/2)).
        /// </summary>
        private static CrunchResult MeetInTheMiddleFind(double[] v, int[] indices, double target, int maxResults)
        {
            var result = new CrunchResult();
            int n = v.Length;
            // The first half of the values feeds the left table and the rest the right. Example: n
            // = 23 gives half 11 and other 12, so 2,048 left sums and 4,096 right sums instead of
            // about 8.4 million full subsets.
            int half = n / 2;
            int other = n - half;

            // --- Phase 1: Compute all subset sums for left half ---
            int leftSz = 1 << half;
            // leftSums is indexed by mask: bit b set means v[b] is included, and index 0 is the
            // empty sum.
            double[] leftSums = new double[leftSz];
            
            for (int mask = 0; mask < leftSz; mask++)
            {
                double s = 0;
                for (int b = 0; b < half; b++)
                {
                    if ((mask & (1 << b)) != 0) s += v[b];
                }
                leftSums[mask] = s;
            }

            // --- Phase 2: Sort left sums (with original mask) ---
            // Create paired array for sorting
            int[] leftOrder = new int[leftSz];
            for (int i = 0; i < leftSz; i++) leftOrder[i] = i;
            // Sorting mask numbers by their sums keeps a way back from a sorted position to the
            // subset that produced it, which the second pass needs to rebuild groups.
            Array.Sort(leftOrder, (a, b) => leftSums[a].CompareTo(leftSums[b]));

            double[] sortedLeftSums = new double[leftSz];
            // sortedLeftSums[i] equals leftSums[leftOrder[i]], giving the ascending array the
            // binary searches require.
            for (int i = 0; i < leftSz; i++) sortedLeftSums[i] = leftSums[leftOrder[i]];

            // --- Phase 3: Compute all subset sums for right half ---
            int rightSz = 1 << other;
            // Right masks select v[half + b]; the loop counter ri doubles as the right mask when
            // groups are rebuilt.
            double[] rightSums = new double[rightSz];
            for (int mask = 0; mask < rightSz; mask++)
            {
                double s = 0;
                for (int b = 0; b < other; b++)
                {
                    if ((mask & (1 << b)) != 0) s += v[half + b];
                }
                rightSums[mask] = s;
            }

            // --- Phase 4: For each right sum, binary search for best left match ---
            double minDiff = double.MaxValue;
            var allCombinations = new List<NumberCombination>();
            // Set when the 1,000,000-group cap is hit so the outer loop stops as well.
            bool exceededLimit = false;

            // First pass: find minimum difference
            for (int ri = 0; ri < rightSz; ri++)
            {
                // For each right sum, the left sum nearest target − rightSum gives that right
                // subset's best total; the smallest such distance over all ri becomes minDiff.
                double rightSum = rightSums[ri];
                double needed = target - rightSum;
                
                int idx = BinarySearchClosest(sortedLeftSums, needed);
                // Pairing the empty right mask with the empty left mask would be the empty subset,
                // so that pair is not allowed to set minDiff.
                if (ri == 0 && leftOrder[idx] == 0) continue; // skip empty combination
                double diff = Math.Abs(sortedLeftSums[idx] + rightSum - target);
                if (diff < minDiff) minDiff = diff;
            }

            // Second pass: collect all combinations within minDiff
            for (int ri = 0; ri < rightSz; ri++)
            {
                double rightSum = rightSums[ri];
                double needed = target - rightSum;
                
                // Find all left sums within [needed - minDiff, needed + minDiff]
                double lo = needed - minDiff - Epsilon;
                // The bounds are widened by Epsilon so sums that round slightly past the tie level
                // are still gathered.
                double hi = needed + minDiff + Epsilon;
                
                // Every left sum inside the bounds lies in the slice [start, end) of the sorted
                // array.
                int start = LowerBound(sortedLeftSums, lo);
                int end = UpperBound(sortedLeftSums, hi);
                
                for (int li = start; li < end; li++)
                {
                    int origMask = leftOrder[li];
                    if (ri == 0 && origMask == 0) continue; // skip empty combination
                    // The distance is recomputed from the exact pair, so only pairs tied with
                    // minDiff within Epsilon are kept.
                    double diff = Math.Abs(leftSums[origMask] + rightSum - target);
                    if (diff <= minDiff + Epsilon)
                    {
                        // Build group
                        var group = new List<double>();
                        var groupIndices = new List<string>();

                        // A group lists left-half values first, then right-half values, each in
                        // array order, with positions as strings alongside.
                        for (int b = 0; b < half; b++)
                        {
                            if ((origMask & (1 << b)) != 0)
                            {
                                group.Add(v[b]);
                                groupIndices.Add(indices[b].ToString());
                            }
                        }
                        for (int b = 0; b < other; b++)
                        {
                            if ((ri & (1 << b)) != 0)
                            {
                                group.Add(v[half + b]);
                                groupIndices.Add(indices[half + b].ToString());
                            }
                        }

                        allCombinations.Add(new NumberCombination(group, string.Join(",", groupIndices), target));

                        // Collection stops at 1,000,000 groups, and the message then reports
                        // truncation instead of a full count.
                        if (allCombinations.Count >= 1000000)
                        {
                            exceededLimit = true;
                            break;
                        }
                    }
                }

                if (exceededLimit) break;
            }

            allCombinations.Sort((a, b) => a.Difference.CompareTo(b.Difference));
            result.TotalChecked = allCombinations.Count;

            if (exceededLimit)
            {
                if (maxResults > 0 && allCombinations.Count > maxResults)
                    result.Combinations = allCombinations.Take(maxResults).ToList();
                else
                    result.Combinations = allCombinations;
                result.Message = $"已截断至前 {allCombinations.Count} 个最优组合（结果数量过多）。";
            }
            else if (maxResults > 0 && allCombinations.Count > maxResults)
            {
                result.Combinations = allCombinations.Take(maxResults).ToList();
                result.Message = $"共找到 {allCombinations.Count} 个最优组合，显示最接近的前 {maxResults} 个。";
            }
            else
            {
                result.Combinations = allCombinations;
                result.Message = $"共找到 {allCombinations.Count} 个最优组合。";
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Returns the index of the element nearest val in a non-empty ascending array. After the
        /// loop, lo is the first index with arr[lo] &gt;= val, or the last index if there is none;
        /// the scan from lo − 3 to lo + 3 also covers arr[lo − 1], the largest element below val.
        /// Example: arr {1, 4, 9} and val 5 give lo 2, and the scan picks index 1 because |4 − 5|
        /// &lt; |9 − 5|.
        /// </summary>
        private static int BinarySearchClosest(double[] arr, double val)
        {
            int lo = 0, hi = arr.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (arr[mid] < val) lo = mid + 1;
                else hi = mid;
            }
            // lo is the smallest index with arr[lo] >= val
            // Check lo and lo-1 for closest
            int best = lo;
            double bestDist = Math.Abs(arr[lo] - val);
            // Check a small window around for floating point safety
            for (int i = Math.Max(0, lo - 3); i <= Math.Min(arr.Length - 1, lo + 3); i++)
            {
                double d = Math.Abs(arr[i] - val);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// First index whose element is not less than val; returns arr.Length when every element is
        /// smaller.
        /// </summary>
        private static int LowerBound(double[] arr, double val)
        {
            int lo = 0, hi = arr.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (arr[mid] < val) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// First index whose element is greater than val, so LowerBound(lo) up to UpperBound(hi)
        /// spans the elements in [lo, hi].
        /// </summary>
        private static int UpperBound(double[] arr, double val)
        {
            int lo = 0, hi = arr.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (arr[mid] <= val) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Repeat-allow version using DFS with pruning.
        /// Since values can be reused, we sort and use DFS to build multisets.
        /// </summary>
        private static CrunchResult RepeatFind(double[] v, int[] indices, double target, int maxResults)
        {
            var result = new CrunchResult();
            int n = v.Length;
            
            // Sort with parallel indices
            var paired = new List<(double val, int idx)>();
            // Values are sorted ascending with their positions carried along, so DFS extends a
            // group only with values at or after the current index and builds each multiset once,
            // in non-decreasing order.
            for (int i = 0; i < n; i++)
                paired.Add((v[i], indices[i]));
            paired.Sort((a, b) => a.val.CompareTo(b.val));
            
            // Re-extract sorted arrays
            double[] sortedV = paired.Select(x => x.val).ToArray();
            int[] sortedIdx = paired.Select(x => x.idx).ToArray();
            
            // DFS keeps only the combinations achieving the best difference found so far
            double minDiff = double.MaxValue;
            var allCombos = new List<NumberCombination>();
            var currentNums = new List<double>();
            var currentIdxs = new List<int>();
 
            // sortedV[0] needs at least one value, which FindCombinations guarantees by rejecting
            // empty input.
            double minVal = sortedV[0];
            
            // Pre-compute suffix min for pruning
            double[] suffixMin = new double[n + 1];
            suffixMin[n] = double.MaxValue;
            // Because sortedV is ascending, suffixMin[i] works out to sortedV[i].
            for (int i = n - 1; i >= 0; i--)
                suffixMin[i] = Math.Min(sortedV[i], suffixMin[i + 1]);
            
            // minDiff is passed by reference so every recursion level sees and tightens the same
            // best distance.
            DFS(0, 0, target, sortedV, sortedIdx, suffixMin, minVal,
                currentNums, currentIdxs, ref minDiff, allCombos, maxResults);
            
            // Sort and return
            allCombos.Sort((a, b) => a.Difference.CompareTo(b.Difference));
            result.TotalChecked = allCombos.Count;
            
            // Empty only if DFS stored nothing, for example when pruning skips every starting
            // value.
            if (allCombos.Count == 0)
            {
                result.Success = false;
                result.Message = "没有找到符合条件的组合。";
                return result;
            }

            if (maxResults > 0 && allCombos.Count > maxResults)
            {
                result.Combinations = allCombos.Take(maxResults).ToList();
                result.Message = $"共找到 {allCombos.Count} 个组合（可重复），显示最接近的前 {maxResults} 个。";
            }
            else
            {
                result.Combinations = allCombos;
                result.Message = $"共找到 {allCombos.Count} 个组合（可重复）。";
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Recursive search over multisets: each call first scores the current group, then tries
        /// appending vals[i] for each i from startIdx onward and recurses with the same i so a
        /// value can repeat. currentNums and currentIdxs are shared stacks, pushed before and
        /// popped after each recursive call, so every call leaves them as it found them.
        /// </summary>
        private static void DFS(int startIdx, double currentSum, double target,
            double[] vals, int[] idxs, double[] suffixMin, double minVal,
            List<double> currentNums, List<int> currentIdxs,
            ref double bestDiff, List<NumberCombination> allCombos, int maxResults)
        {
            // Evaluate current combination
            if (currentNums.Count > 0)
            {
                double diff = Math.Abs(currentSum - target);
                // A strictly better distance (beyond Epsilon) drops stored groups that are no
                // longer within Epsilon of the new best. Example: when the best moves from 3 to 1,
                // groups with Difference 3 are removed.
                if (diff < bestDiff - Epsilon)
                {
                    bestDiff = diff;
                    // Remove worse combinations
                    double currentBest = bestDiff;
                    allCombos.RemoveAll(c => c.Difference > currentBest + Epsilon);
                }
                // Ties and new bests are stored as copies of currentNums, since that list keeps
                // changing; at most 100,000 are kept.
                if (diff <= bestDiff + Epsilon && allCombos.Count < 100000)
                {
                    allCombos.Add(new NumberCombination(new List<double>(currentNums),
                        string.Join(",", currentIdxs), target));
                }
            }

            // Prune: enough results collected
            if (maxResults > 0 && allCombos.Count >= maxResults * 10) return;
            // The 100,000 cap on stored groups also ends the search from this call downward.
            if (allCombos.Count >= 100000) return;
            
            // Prune: too many elements (avoid infinite recursion)
            if (currentNums.Count > 200) return;

            // Continue DFS from startIdx (non-decreasing to avoid permutations)
            for (int i = startIdx; i < vals.Length; i++)
            {
                double newSum = currentSum + vals[i];
                
                // Early pruning: if the target can't be reached within the element limit, skip
                double remaining = target - newSum;
                // Skips vals[i] when repeated copies of it could not reach the target within the
                // 200-element cap. Example: target 1000, newSum 1 and vals[i] 1 give 999 needed
                // copies, more than 200, so 1 is never chosen as a first element.
                if (remaining > 0 && suffixMin[i] > 0)
                {
                    double maxPossible = remaining / suffixMin[i];
                    if (maxPossible > 200 - currentNums.Count)
                        continue;
                }
                
                // If newSum is already way past target, prune
                if (newSum - target > bestDiff + Epsilon && newSum > target + bestDiff * 2)
                {
                    // Additional items won't improve
                    if (currentSum >= target) return;
                    // When the current group already meets the target, every later vals[i] is at
                    // least as large, so the loop ends; otherwise only this value is skipped and
                    // larger ones are still tried.
                    continue;
                }

                // Push, recurse with the same start index to allow repeats, then pop so the
                // caller's lists are unchanged.
                currentNums.Add(vals[i]);
                currentIdxs.Add(idxs[i]);
                
                DFS(i, newSum, target, vals, idxs, suffixMin, minVal,
                    currentNums, currentIdxs, ref bestDiff, allCombos, maxResults);
                
                currentNums.RemoveAt(currentNums.Count - 1);
                currentIdxs.RemoveAt(currentIdxs.Count - 1);
            }
        }
    }
}
