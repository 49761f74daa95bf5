namespace ObroLin
{
    /// <summary>
    /// One chunk of the continuous buffer: the mode it was read in and its data bytes (4 per
    /// sample, or 8 with the reference).
    /// </summary>
    public class ContinuousBufferObject
    {
        public NanoMIC.NanoMic_ContinuousBufferMode Mode { get; }
        public byte[] Data { get; }

        internal ContinuousBufferObject(NanoMIC.NanoMic_ContinuousBufferMode Mode, byte[] Data)
        {
            this.Mode = Mode;
            this.Data = Data;
        }
    }
}
