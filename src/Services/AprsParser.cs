using System;
using System.Globalization;
using System.Linq;

namespace AprsSimple.Services;

/// <summary>
/// Reads position reports and messages from feed lines ("SRC>DEST,PATH:info") and writes the
/// position line the beacon sends.
/// </summary>
public static class AprsParser
{
    /// <summary>
    /// Returns the position of a report with data type '!', '=', '/' or '@' (the last two carry a
    /// 7-character timestamp first), uncompressed or compressed, or of a Mic-E report (data type
    /// '`' or an apostrophe); null for any other line.
    /// </summary>
    public static AprsPositionPacket? Parse(string line)
    {
        if (!TrySplit(line, out string source, out string info) || info.Length == 0)
            return null;
        if (info[0] is '`' or '\'')
            return ParseMicE(line, source, info);

        string? body = info[0] switch
        {
            '!' or '=' => info[1..],
            '/' or '@' when info.Length > 8 => info[8..],
            _ => null
        };
        if (body is null)
            return null;

        double lat, lon;
        string comment;
        if (body.Length >= 19 && (char.IsDigit(body[0]) || body[0] == ' '))
        {
            // "4903.50N/07201.75W-comment": latitude, symbol table, longitude, symbol code.
            double? la = ParseDegrees(body[..8], 2, 'N', 'S');
            double? lo = ParseDegrees(body[9..18], 3, 'E', 'W');
            if (la is null || lo is null)
                return null;
            lat = la.Value;
            lon = lo.Value;
            comment = body[19..];
        }
        else if (body.Length >= 13 && IsCompressedTable(body[0]))
        {
            // Symbol table, 4 base-91 latitude and 4 longitude characters, symbol code, 2 course
            // or range characters and a type character.
            int? y = DecodeBase91(body.AsSpan(1, 4));
            int? x = DecodeBase91(body.AsSpan(5, 4));
            if (y is null || x is null)
                return null;
            lat = 90 - y.Value / 380926.0;
            lon = -180 + x.Value / 190463.0;
            comment = body[13..];
        }
        else
        {
            return null;
        }

        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            return null;

        return new AprsPositionPacket(source, lat, lon, comment, line);
    }

    /// <summary>
    /// Reads a message line ":ADDRESSEE:text{id", the addressee padded to 9 characters. "ackN" and
    /// "rejN" are acknowledgements of message N. Returns null for any other line.
    /// </summary>
    public static AprsMessagePacket? ParseMessage(string line)
    {
        if (!TrySplit(line, out string source, out string info) || info.Length < 11 || info[0] != ':' || info[10] != ':')
            return null;

        string addressee = info[1..10].Trim();
        string text = info[11..];
        string? msgId = null;
        bool isAck = false, isRej = false;

        int brace = text.LastIndexOf('{');
        if (brace >= 0)
        {
            msgId = text[(brace + 1)..].Trim();
            text = text[..brace];
            if (msgId.Length == 0)
                msgId = null;
        }
        else if (text.Length > 3 && (text.StartsWith("ack", StringComparison.Ordinal) || text.StartsWith("rej", StringComparison.Ordinal)))
        {
            isAck = text[0] == 'a';
            isRej = !isAck;
            msgId = text[3..].Trim();
        }

        return new AprsMessagePacket(source, addressee, text, msgId, isAck, isRej, line);
    }

    /// <summary>
    /// Builds an uncompressed position report, e.g. "N0CALL>APRS,TCPIP*:=4903.50N/07201.75W-Hello".
    /// </summary>
    public static string FormatPositionPacket(string call, double lat, double lon, string symbolTable, string symbolCode, string comment)
    {
        string from = call.Trim().ToUpperInvariant();
        return $"{from}>APRS,TCPIP*:={FormatDegrees(lat, 2, 'N', 'S')}{symbolTable}{FormatDegrees(lon, 3, 'E', 'W')}{symbolCode}{comment}";
    }

    /// <summary>
    /// Mic-E: the destination's first six characters hold the latitude digits (DDMM.hh) and the
    /// north, longitude-offset and west flags; info bytes 1-3 hold the longitude degrees, minutes
    /// and hundredths plus 28, bytes 4-6 speed and course, 7 and 8 the symbol; then the comment.
    /// </summary>
    private static AprsPositionPacket? ParseMicE(string line, string source, string info)
    {
        string destination = line[(line.IndexOf('>') + 1)..].Split(',', ':')[0];
        if (destination.Length < 6 || info.Length < 9)
            return null;

        // The latitude digits as "DDMM.hh", K, L and Z being the blanks that ParseDegrees counts as 0.
        string digits = string.Concat(destination[..6].Select(c => c switch
        {
            >= '0' and <= '9' => c,
            >= 'A' and <= 'J' => (char)('0' + c - 'A'),
            >= 'P' and <= 'Y' => (char)('0' + c - 'P'),
            'K' or 'L' or 'Z' => ' ',
            _ => '?'
        }));
        if (digits.Contains('?'))
            return null;
        static bool Flag(char c) => c is >= 'P' and <= 'Z';

        if (ParseDegrees($"{digits[..4]}.{digits[4..]}{(Flag(destination[3]) ? 'N' : 'S')}", 2, 'N', 'S') is not { } lat)
            return null;

        int degrees = info[1] - 28 + (Flag(destination[4]) ? 100 : 0);
        if (degrees is >= 180 and <= 189)
            degrees -= 80;
        else if (degrees is >= 190 and <= 199)
            degrees -= 190;
        int minutes = info[2] - 28;
        if (minutes >= 60)
            minutes -= 60;
        double lon = degrees + (minutes + (info[3] - 28) / 100.0) / 60;
        if (Flag(destination[5]))
            lon = -lon;

        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            return null;
        return new AprsPositionPacket(source, lat, lon, info[9..], line);
    }

    private static bool TrySplit(string line, out string source, out string info)
    {
        source = info = string.Empty;
        int gt = line.IndexOf('>');
        if (gt <= 0 || line.StartsWith('#'))
            return false;
        int colon = line.IndexOf(':', gt);
        if (colon < 0)
            return false;
        source = line[..gt].Trim().ToUpperInvariant();
        info = line[(colon + 1)..];
        return true;
    }

    /// <summary>
    /// Reads "DDMM.mmH" or "DDDMM.mmH"; spaces of position ambiguity count as zeros.
    /// </summary>
    private static double? ParseDegrees(string field, int degreeDigits, char positive, char negative)
    {
        string s = field.Replace(' ', '0');
        char hemisphere = char.ToUpperInvariant(s[^1]);
        if ((hemisphere != positive && hemisphere != negative) || s[degreeDigits + 2] != '.')
            return null;
        if (!int.TryParse(s[..degreeDigits], NumberStyles.None, CultureInfo.InvariantCulture, out int degrees)
            || !double.TryParse(s[degreeDigits..^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double minutes)
            || minutes >= 60)
            return null;
        double value = degrees + minutes / 60;
        return hemisphere == negative ? -value : value;
    }

    private static string FormatDegrees(double value, int degreeDigits, char positive, char negative)
    {
        // Rounded to hundredths of a minute first, so 59.999' carries into the next degree.
        long hundredths = (long)Math.Round(Math.Abs(value) * 6000);
        long degrees = hundredths / 6000;
        double minutes = hundredths % 6000 / 100.0;
        return degrees.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture)
               + minutes.ToString("00.00", CultureInfo.InvariantCulture)
               + (value < 0 ? negative : positive);
    }

    private static bool IsCompressedTable(char c) => c is '/' or '\\' or (>= 'A' and <= 'Z') or (>= 'a' and <= 'j');

    private static int? DecodeBase91(ReadOnlySpan<char> chars)
    {
        int value = 0;
        foreach (char c in chars)
        {
            if (c < 33 || c > 124)
                return null;
            value = value * 91 + (c - 33);
        }
        return value;
    }
}
