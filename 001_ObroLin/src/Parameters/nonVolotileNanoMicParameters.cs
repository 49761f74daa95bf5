/*
 * Holds non-volatile parameters as index/value pairs ordered by index alone. The list can be cut
 * into blocks of neighbouring indices. SplitIntoWritebleGroupsByIndex first sorts the list in
 * place, so the caller's order changes. It then starts a new block wherever an index jumps by more
 * than 1, which is how Compare, used through the sort, feeds the split.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ObroLin.Parameters
{
    /// <summary>
    /// Represent the list of non volotile Parameters that belong to the NanoMicParameters.
    /// </summary>
    public class nonVolotileNanoMicParameters : List<nonVolotileNanoMicParameter>
    {
        public nonVolotileNanoMicParameters() : base()
        {
        }
        /// <summary>
        /// Split the nonVolotileNanoMicParameters into list of  nonVolotileNanoMicParameters into nonVolotileNanoMicParameters, every nonVolotileNanoMicParameters included must to be  with incremental indexes.
        /// </summary>
        public List<nonVolotileNanoMicParameters> SplitIntoWritebleGroupsByIndex()
        {
            List<nonVolotileNanoMicParameters> Result = new List<nonVolotileNanoMicParameters>();
            if (this == null)
            {
                throw new NullReferenceException();
            }

            if (this.Count == 0)
            {
                return Result;
            }
            // Sorting here uses CompareTo, which compares by index.
            this.Sort();
            int LastIndex = this[0].Index;
            nonVolotileNanoMicParameters Block = new nonVolotileNanoMicParameters();
            foreach (var item in this)
            {
                // With sorted indices 1, 2, 2, 6, the gaps are 1, 0 and 4. The result is [1, 2, 2]
                // and [6].
                if ((item.Index - LastIndex) > 1)
                {
                    Result.Add(Block);
                    Block = new nonVolotileNanoMicParameters();
                    Block.Add(item);
                }
                else
                {
                    Block.Add(item);
                }
                LastIndex = item.Index;
            }

            // The final block is still open after the loop and is added here. An empty list never
            // reaches this point.
            if (!Result.Contains(Block))
            {
                Result.Add(Block);
            }
            return Result;
        }
    }
    /// <summary>
    /// Represent a unique NanoMicParameter.
    /// </summary>
    public class nonVolotileNanoMicParameter : IComparer<nonVolotileNanoMicParameter>, IComparable<nonVolotileNanoMicParameter>
    {
        private int _Index;
        private object _Value;
        public int Index { get => _Index; }
        /// <summary>
        /// The index is cast to non_Volotile_NanoMic_Parameters. An index with no named member
        /// prints as its number.
        /// </summary>
        public string Description { get => ((non_Volotile_NanoMic_Parameters)_Index).ToString(); }
        /// <summary>
        /// Convert.ToInt32 rounds a stored double to the nearest even integer on ties, so 3.5 gives
        /// 4.
        /// </summary>
        public int ValueAsInt { get => Convert.ToInt32(_Value); }

        public nonVolotileNanoMicParameter(int index, int Value)
        {
            _Index = index;
            _Value = Value;
        }
        public nonVolotileNanoMicParameter(int index, uint Value)
        {
            _Index = index;
            // A uint above int.MaxValue throws OverflowException.
            _Value = Convert.ToInt32(Value);
        }
        public nonVolotileNanoMicParameter(int index, double Value)
        {
            _Index = index;
            _Value = Value;
        }
        public nonVolotileNanoMicParameter(int index, byte Value)
        {
            _Index = index;
            _Value = (int)Value;
        }

        public void SetValue(int val)
        {
            _Value = val;
        }

        public int Compare(nonVolotileNanoMicParameter x, nonVolotileNanoMicParameter y)
        {

            // Null sorts before any parameter; two nulls are equal.
            if (x == null)
            {
                if (y == null)
                    return 0;
                return -1;
            }
            if (y == null)
                return 1;

            return x._Index.CompareTo(y._Index);

        }

        public int CompareTo(nonVolotileNanoMicParameter other)
        {
            return Compare(this, other);
        }
    }

}
