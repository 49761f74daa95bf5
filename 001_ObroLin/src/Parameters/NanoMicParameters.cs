/*
 * Sorts the list in place by index and cuts it into blocks of neighbouring indices. For example,
 * indices 3, 4, 5, 9, 10 give [3, 4, 5] and [9, 10].
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ObroLin.Parameters
{
    /// <summary>
    /// Represent the list of Parameters that belong to the NanoMicParameters.
    /// </summary>
    public class NanoMicParameters : List<NanoMicParameter>
    {
        public NanoMicParameters() : base()
        {
        }
        public List<NanoMicParameters> SplitIntoWritebleGroupsByIndex()
        {
            List<NanoMicParameters> Result = new List<NanoMicParameters>();
            if (this == null)
            {
                throw new NullReferenceException();
            }

            if (this.Count == 0)
            {
                return Result;
            }
            this.Sort();
            int LastIndex = this[0].Index;
            NanoMicParameters Block = new NanoMicParameters();
            foreach (NanoMicParameter item in this)
            {
                // A gap of 2 or more starts a new block. Repeated indices (gap 0) stay in the same
                // block.
                if ((item.Index - LastIndex) > 1)
                {
                    Result.Add(Block);
                    Block = new NanoMicParameters();
                    Block.Add(item);
                }
                else
                {
                    Block.Add(item);
                }
                LastIndex = item.Index;
            }

            // The last block is never added inside the loop, so it is added here. Contains checks
            // the reference, so this always adds it.
            if (!Result.Contains(Block))
            {
                Result.Add(Block);
            }
            return Result;
        }
    }
}
