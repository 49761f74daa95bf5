namespace ObroLin.Parameters
{
    /// <summary>
    /// Indices of the board's parameter table, from 1.
    /// </summary>
    public enum NanoMic_Parameters
    {
        Global_Mode = 1,
        Encoder1_Power
    }

    /// <summary>
    /// Indices of the board's non-volatile parameter table, from 1: the values it starts with.
    /// </summary>
    public enum non_Volotile_NanoMic_Parameters
    {
        Global_Mode = 1,
        Encoder1_Power
    }
}
