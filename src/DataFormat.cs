using System;

namespace ExtractETLData
{
    // Define enum for output format
    public enum DataFormat
    {
        Console,
        JSON
    }
}
