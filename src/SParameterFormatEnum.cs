namespace DraroVia
{
    /// <summary>
    /// Starts at 1, so a zero value matches no member; names are used as they stand.
    /// </summary>
    public enum SParameterFormatEnum
    {
        MLOG = 1,   // Magnitude in dB
        MLIN,       // Magnitude as linear scale
        PHAS,       // Phase
        UPH,        // Unwrapped Phase
        POL,        // Polar
        SMIT,       // Smith Chart
        GDEL,       // Group Delay
        REAL,       // Real part of the complex number, smith and polar chart format.
        IMAG,       // Imagine part of the complex number, smith and polar chart format.
        SWR,        // Standing Wave Ratio
        COMP,       // Complex number real/imagine display
        SADM,
    }

}
