/*
 * Pairs a parameter index with a value and orders parameters by index alone, so sorting a list
 * orders it by index. Description is the index cast to NanoMic_Parameters; an undefined index
 * prints as its number.
 */
using System;
using System.Collections.Generic;


namespace ObroLin.Parameters
{
    /// <summary>
    /// Represent a unique NanoMicParameter.
    /// </summary>
    public class NanoMicParameter : IComparer<NanoMicParameter>, IComparable<NanoMicParameter>
    {
        private int _Index;
        private object _Value;
        public int Index { get => _Index; }
        public string Description { get => ((NanoMic_Parameters)_Index).ToString(); }
        /// <summary>
        /// A double value is rounded by Convert.ToInt32 to the nearest even integer on ties, so 2.5
        /// gives 2.
        /// </summary>
        public int ValueAsInt { get => Convert.ToInt32(_Value); }

        public NanoMicParameter(int index, int Value)
        {
            _Index = index;
            _Value = Value;
        }
        public NanoMicParameter(int index, uint Value)
        {
            _Index = index;
            // A uint above int.MaxValue throws OverflowException here.
            _Value = Convert.ToInt32(Value);
        }
        public NanoMicParameter(int index, double Value)
        {
            _Index = index;
            _Value = Value;
        }
        public NanoMicParameter(int index, byte Value)
        {
            _Index = index;
            _Value = (int)Value;
        }

        public void SetValue(int val)
        {
            _Value = val;
        }

        public int Compare(NanoMicParameter x, NanoMicParameter y)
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

        public int CompareTo(NanoMicParameter other)
        {
            return Compare(this, other);
        }
    }
}
