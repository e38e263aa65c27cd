// Tests of Module1: each decoder and helper on input made here, and the module's start and exit.
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class Module1Tests
{
    /// <summary>
    /// Each call makes a fresh unmanaged copy, so a decoder may write into it, as
    /// extract_gridsquare does.
    /// </summary>
    private static sbyte* Text(string s)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    private static string Read(void* p)
    {
        return Marshal.PtrToStringAnsi((IntPtr)p);
    }

    [Fact]
    public void WeatherReportParsesEveryField()
    {
        weather wx;
        Module1.init_weather(&wx, Text("N0CALL"));
        byte* w = (byte*)&wx;
        // Wind and gust come in as mph and go out as km/h (4 to 6, 5 to 8), 77 F becomes 25 C,
        // rain in hundredths of an inch becomes cm (1 to 0.0254), and b10090 is in tenths of a
        // millibar.
        Assert.Equal(0xDFF, Module1.parse_wx(&wx, Text("220/004g005t077r001p002P003h50b10090L123#010wRSW")));
        Assert.Equal(new[] { 220, 6, 8 }, new[] { *(int*)(w + 16), *(int*)(w + 20), *(int*)(w + 24) });
        Assert.Equal(25, *(int*)(w + 32));
        Assert.Equal(new[] { 0.0254f, 0.0508f, 0.0762f }, new[] { *(float*)(w + 36), *(float*)(w + 40), *(float*)(w + 44) });
        Assert.Equal(50, *(int*)(w + 52));
        Assert.Equal(1009.0f, *(float*)(w + 56));
        Assert.Equal(123, *(int*)(w + 60));
        Assert.Equal(10, *(int*)(w + 64));
        Assert.Equal("N0CALL", Read(w));
    }

    [Fact]
    public void WeatherReportOtherKeysKeepTheFirstValueAndRoundTemperatures()
    {
        weather wx;
        Module1.init_weather(&wx, Text("N0CALL"));
        byte* w = (byte*)&wx;
        // s010 fills offset 28 (10 mph to 16 km/h) and leaves speed at -1. Of the two t keys, only
        // the first (-4 F, which is -20 C) is kept, and l456 adds 1000 to give 1456.
        Assert.Equal(0x609, Module1.parse_wx(&wx, Text("c180s010t-04t050l456")));
        Assert.Equal(180, *(int*)(w + 16));
        Assert.Equal(-1, *(int*)(w + 20));
        Assert.Equal(16, *(int*)(w + 28));
        Assert.Equal(1456, *(int*)(w + 60));
        Assert.Equal(-20, *(int*)(w + 32));
        Assert.Equal(1, Module1.parse_wx(null, Text("t050 ")));
        // F_TO_C rounds away from zero on both sides: 33 F is 0.56 C, giving 1, and 31 F is -0.56
        // C, giving -1.
        Assert.Equal(new[] { 1, -1 }, new[] { Module1.F_TO_C(33), Module1.F_TO_C(31) });
    }

    [Fact]
    public void TelemetryReportParsesSequenceAnalogAndBits()
    {
        telemetry telem;
        Module1.init_telemetry(&telem, Text("N0CALL"));
        int* t = (int*)&telem;
        Assert.Equal(0, Module1.parse_telemetry(&telem, Text("T#005,199,000,255,073,123,01101001")));
        // The eight bit characters are read as binary, so 01101001 gives 105; a sequence such as
        // MIC, which is not a number, gives 0 and the call still succeeds.
        Assert.Equal(new[] { 5, 199, 0, 255, 73, 123, 105 }, new[] { t[3], t[4], t[5], t[6], t[7], t[8], t[9] });
        Assert.Equal(0, Module1.parse_telemetry(&telem, Text("T#MIC,001,002,003,004,005,10000000")));
        Assert.Equal(new[] { 0, 1, 128 }, new[] { t[3], t[4], t[9] });
    }

    [Fact]
    public void TelemetryReportTooShortOrWithoutRecordIsRefused()
    {
        telemetry telem;
        Module1.init_telemetry(&telem, Text("N0CALL"));
        // Seven bit characters are refused: the call returns 1 and leaves the sequence untouched.
        Assert.Equal(1, Module1.parse_telemetry(&telem, Text("T#005,199,000,255,073,123,0110100")));
        Assert.Equal(0, ((int*)&telem)[3]);
        Assert.Equal(1, Module1.parse_telemetry(null, Text("T#005,199,000,255,073,123,01101001")));
    }

    [Fact]
    public void CompressedPositionGivesCourseSpeedSymbolAndStatus()
    {
        position pos;
        status stat;
        Module1.init_position(&pos, Text("N0CALL"));
        Module1.init_status(&stat, Text("N0CALL"));
        byte* p = (byte*)&pos;
        byte* s = (byte*)&stat;
        // The two four-character base-91 groups give 49.5 and -72.75. In 7P, '7' is 22, so the
        // course is 22 x 4 = 88; 'P' is 47, so the speed is 1.08^47 - 1, about 36.2 knots or 67.1
        // km/h. The altitude stays at -1000000.
        Assert.Equal(0, Module1.extract_comp_position(&pos, &stat, Text("!/5L!!<*e7>7P[Hello"), 0u));
        Assert.Equal(49.5, *(double*)(p + 32), 4);
        Assert.Equal(-72.75, *(double*)(p + 40), 4);
        Assert.Equal(88f, *(float*)(p + 52));
        Assert.Equal(67.1, *(float*)(p + 48), 1);
        Assert.Equal(-1000000f, *(float*)(p + 56));
        Assert.Equal(new[] { (byte)'/', (byte)'>' }, new[] { s[292], s[293] });
        Assert.Equal("Hello", Read(s + 16));
    }

    [Fact]
    public void CompressedPositionAltitudeNoCourseAndOutOfRange()
    {
        position pos;
        status stat;
        Module1.init_position(&pos, Text("N0CALL"));
        Module1.init_status(&stat, Text("N0CALL"));
        byte* p = (byte*)&pos;
        // Here S]Q carries altitude: (83-33) x 91 + (93-33) = 4610, giving 1.002^4610, and the
        // course stays 0.
        Assert.Equal(0, Module1.extract_comp_position(&pos, &stat, Text("!/5L!!<*e7>S]Q"), 0u));
        Assert.Equal(Math.Pow(1.002, 4610), *(float*)(p + 56), 0);
        Assert.Equal(0f, *(float*)(p + 52));
        Module1.init_position(&pos, Text("N0CALL"));
        // A space in the course character means there is no course, speed or altitude.
        Assert.Equal(0, Module1.extract_comp_position(&pos, &stat, Text("!/5L!!<*e7> P["), 0u));
        Assert.Equal(new[] { 0f, 0f, -1000000f }, new[] { *(float*)(p + 48), *(float*)(p + 52), *(float*)(p + 56) });
        // A space inside the latitude or a '|' inside the longitude falls outside the base-91
        // range, and the call returns -1.
        Assert.Equal(-1, Module1.extract_comp_position(&pos, &stat, Text("!/5L! <*e7>7P["), 0u));
        Assert.Equal(-1, Module1.extract_comp_position(&pos, &stat, Text("!/5L!!<*e|>7P["), 0u));
    }

    [Fact]
    public void GridsquareGivesCentreAndTakesTheLocatorOff()
    {
        position pos;
        Module1.init_position(&pos, Text("N0CALL"));
        byte* p = (byte*)&pos;
        sbyte* six = Text("JO62QN rest");
        // JO62QN gives longitude -180 + 9x20 + 6x2 + 16x5/60 + half a subsquare = 13.375 and
        // latitude -90 + 14x10 + 2 + 13x2.5/60 + half = 52.5625. The locator and the space after
        // it are removed from the buffer.
        Module1.extract_gridsquare(&pos, six);
        Assert.Equal(52.5625, *(double*)(p + 32), 4);
        Assert.Equal(13.375, *(double*)(p + 40), 4);
        Assert.Equal("rest", Read(six));
        sbyte* four = Text("JO62 rest");
        // With four characters the result is the centre of the square, 52.5 and 13.0.
        Module1.extract_gridsquare(&pos, four);
        Assert.Equal(52.5, *(double*)(p + 32));
        Assert.Equal(13.0, *(double*)(p + 40));
        Assert.Equal("rest", Read(four));
    }

    [Fact]
    public void WeatherItemIsCheckedAndCopiedOut()
    {
        sbyte* temp = Text("    ");
        // The key must match and the item must fill the given length. In these cases 'x' is
        // refused while '.' and 'V' are accepted, and the value after the key is copied to temp.
        Assert.Equal(1, Module1.extract_weather_item(Text("t072"), (sbyte)'t', 4, temp));
        Assert.Equal("072", Read(temp));
        Assert.Equal(1, Module1.extract_weather_item(Text("b1.V"), (sbyte)'b', 4, temp));
        Assert.Equal(0, Module1.extract_weather_item(Text("t072"), (sbyte)'h', 4, temp));
        Assert.Equal(0, Module1.extract_weather_item(Text("t07x"), (sbyte)'t', 4, temp));
        Assert.Equal(0, Module1.extract_weather_item(Text("t0"), (sbyte)'t', 4, temp));
    }

    [Fact]
    public void NmeaChecksumMatchesTheHexDigitsSent()
    {
        sbyte* sentence = Text("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47");
        sbyte* star = Module1.strchr(sentence, '*');
        // The checksum is the XOR of the characters between '$' and '*'.
        Assert.Equal(0x47, Module1.nmea_0183_checksum(sentence));
        Assert.Equal(0x47u, Module1.HexPairToValue((byte)star[1], (byte)star[2]));
        Assert.Equal(0x47, Module1.axtoi(star + 1));
        Assert.Equal(0xAFu, Module1.HexPairToValue((byte)'A', (byte)'F'));
        // axtoi stops at '*', so only 1F is read.
        Assert.Equal(0x1F, Module1.axtoi(Text("1F*0")));
    }

    [Fact]
    public void DegreesAndMinutesBecomeDecimalDegreesForBothSigns()
    {
        // The fraction is read as minutes: 48.0703 is 48 degrees and 7.03 minutes, so 48 + 7.03/60
        // = 48.117167, and a negative value keeps its sign.
        Assert.Equal(48.117167, Module1.dm2dd(48.0703), 6);
        Assert.Equal(-72.029167, Module1.dm2dd(-72.0175), 6);
    }

    [Fact]
    public void TextHelpers()
    {
        sbyte* dest = Text("..........");
        Module1.substr(dest, Text("ABCDEF"), 3);
        Assert.Equal("ABC", Read(dest));
        Assert.Equal("ab c", Read(Module1.ltrim(Text("   ab c"))));
        Assert.Equal("ab c", Read(Module1.rtrim(Text("ab c   "))));
        sbyte* hay = Text("abcabc");
        Assert.True(Module1.strchr(hay, 'c') == hay + 2);
        Assert.True(Module1.strstr(hay, Text("ca")) == hay + 2);
        Assert.True(Module1.strstr(hay, Text("x")) == null);
    }

    [Fact]
    public void NumberAndTimeHelpers()
    {
        Assert.Equal(0.25, Module1.pow(2.0, -2));
        Assert.Equal(243f, Module1.pow(3f, 5));
        long now;
        // time is called before UtcNow, so it may lag by up to two seconds but never run ahead.
        Assert.InRange(Module1.time(&now) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -2, 0);
        Assert.InRange(now - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -2, 0);
        tm value;
        long seconds = 365L * 86400 + 3661;
        // One year and 3661 seconds give seconds, minutes and hours of 1, day 1, month 0, year 71,
        // weekday 5 and year day 0; mktime reads these fields back as local time.
        Assert.Equal(0, Module1.gmtime_s(&value, &seconds));
        Assert.Equal(new[] { 1, 1, 1, 1, 0, 71, 5, 0 }, new Span<int>(&value, 8).ToArray());
        long local = new DateTimeOffset(new DateTime(1971, 1, 1, 1, 1, 1, DateTimeKind.Local)).ToUnixTimeSeconds();
        Assert.Equal(local, Module1.mktime(&value));
    }

    [Fact]
    public void ModuleStartsOnFirstUseAndUnloadsOnce()
    {
        // The first use of Module1 ran its type constructor, so the domain is already set up.
        Assert.Equal(1, Module1.domainInitialized);
        Assert.False(Module1.NeedsInitialization());
        Assert.True(Module1.EnsureInitialized());
        Assert.True(Module1.IsSafeForManagedCode());
        // Unloading frees the module root, clears the per-process state and empties both exit
        // lists; a second unload is tolerated, and domainCount ends at 0.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.False(Module1.HasModuleRoot());
        Assert.False(Module1.initializedPerProcess);
        Assert.True(Module1.__onexitbegin_app_domain == null && Module1.__onexitbegin_m == null);
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.domainCount);
    }
}
