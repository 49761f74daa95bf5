namespace ObroLin
{
    /// <summary>
    /// A BlueBox adapter: a transparent serial link to the encoder, as a nanoMICBossa is.
    /// </summary>
    public class BlueBox : NanoMICBossa
    {
        internal BlueBox(IConnectionType ConnectionObject) : base(ConnectionObject)
        {
        }
    }

    /// <summary>
    /// An ELMO drive carrying the encoder's bytes as they are, as a nanoMICBossa does.
    /// </summary>
    public class ELMO : NanoMICBossa
    {
        internal ELMO(IConnectionType ConnectionObject) : base(ConnectionObject)
        {
        }
    }
}
