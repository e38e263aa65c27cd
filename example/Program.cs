// Decodes one sample of each APRS report kind through Module1 and prints the values.
using System;
using System.Runtime.InteropServices;

internal static class Program
{
    /// <summary>
    /// Copies the string into unmanaged memory as a null-terminated ANSI byte string, which is the
    /// form each Module1 call here takes.
    /// </summary>
    private static unsafe sbyte* Text(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    private static unsafe void Main()
    {
        // The same callsign string goes to every init call, and the tests read it back from the
        // start of the weather struct.
        sbyte* source = Text("N0CALL");

        weather wx;
        Module1.init_weather(&wx, source);
        // The return value is a bit mask of the fields that were found, which is 0xDFF for this
        // sample.
        int found = Module1.parse_wx(&wx, Text("220/004g005t077r001p002P003h50b10090L123#010wRSW"));
        // The structs declare no fields, so every value is read at its byte offset, for example an
        // int at 16 for wind direction and a float at 56 for pressure.
        byte* w = (byte*)&wx;
        Console.WriteLine($"weather: fields 0x{found:X}, direction {*(int*)(w + 16)}, speed {*(int*)(w + 20)} km/h, gust {*(int*)(w + 24)} km/h, {*(int*)(w + 32)} C, rain {*(float*)(w + 36)}/{*(float*)(w + 40)}/{*(float*)(w + 44)} cm, humidity {*(int*)(w + 52)}, pressure {*(float*)(w + 56)} mbar, luminosity {*(int*)(w + 60)}, raw rain {*(int*)(w + 64)}");

        telemetry telem;
        Module1.init_telemetry(&telem, source);
        Module1.parse_telemetry(&telem, Text("T#005,199,000,255,073,123,01101001"));
        int* t = (int*)&telem;
        Console.WriteLine($"telemetry: sequence {t[3]}, analog {t[4]},{t[5]},{t[6]},{t[7]},{t[8]}, bits {t[9]}");

        position pos;
        status stat;
        Module1.init_position(&pos, source);
        Module1.init_status(&stat, source);
        // Coordinates, course and speed go into pos, while the symbol and the text after the
        // compressed block go into stat.
        Module1.extract_comp_position(&pos, &stat, Text("!/5L!!<*e7>7P[Hello"), 0u);
        byte* p = (byte*)&pos;
        byte* s = (byte*)&stat;
        Console.WriteLine($"position: {*(double*)(p + 32):F4}, {*(double*)(p + 40):F4}, course {*(float*)(p + 52)}, speed {*(float*)(p + 48):F1} km/h, symbol {(char)s[292]}{(char)s[293]}, status \"{Marshal.PtrToStringAnsi((IntPtr)(s + 16))}\"");

        Module1.init_position(&pos, source);
        Module1.extract_gridsquare(&pos, Text("JO62QN"));
        Console.WriteLine($"locator JO62QN: {*(double*)(p + 32):F4}, {*(double*)(p + 40):F4}");

        sbyte* sentence = Text("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");
        // star points at the '*', so star + 1 is the pair of hex digits the sender wrote, printed
        // next to the computed checksum.
        sbyte* star = Module1.strchr(sentence, '*');
        Console.WriteLine($"NMEA: checksum 0x{Module1.nmea_0183_checksum(sentence):X2}, sent 0x{Module1.axtoi(star + 1):X2}");
        Console.WriteLine($"dm2dd(-72.0175) = {Module1.dm2dd(-72.0175):F6}");
    }
}
