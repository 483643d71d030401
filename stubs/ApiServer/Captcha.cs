// Captcha image of the stand-in server: 4 random characters drawn with a small 5x7 bitmap font
// into a 24-bit BMP, with a few noise dots.
static class Captcha
{
    const string Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    // One glyph a character of Chars: 7 rows of 5 pixels, each row two hex digits, top row first.
    static readonly string[] Glyphs =
    {
        "0E11111F111111", "1E11111E11111E", "0E11101010110E", "1E11111111111E", "1F10101E10101F", "1F10101E101010",
        "0E11101711110F", "1111111F111111", "0702020202120C", "11121418141211", "1010101010101F", "111B1515111111",
        "11111915131111", "1E11111E101010", "0E11111115120D", "1E11111E141211", "0F10100E01011E", "1F040404040404",
        "1111111111110E", "11111111110A04", "1111111515150A", "11110A040A1111", "11110A04040404", "1F01020408101F",
        "0E11010204081F", "1F02040201110E", "02060A121F0202", "1F101E0101110E", "0608101E11110E", "1F010204080808",
        "0E11110E11110E", "0E11110F01020C",
    };
    const int Scale = 4, Width = 120, Height = 40;

    public static string NewCode() => new(Enumerable.Range(0, 4).Select(_ => Chars[Random.Shared.Next(Chars.Length)]).ToArray());

    /// <summary>The code drawn as a BMP, as a data URI.</summary>
    public static string Image(string code)
    {
        var px = new byte[Width * Height * 3];
        Array.Fill(px, (byte)0xF4);
        void Dot(int x, int y, (byte r, byte g, byte b) c)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            int i = ((Height - 1 - y) * Width + x) * 3; // BMP rows run bottom-up, pixels are B, G, R
            (px[i], px[i + 1], px[i + 2]) = (c.b, c.g, c.r);
        }
        for (int n = 0; n < code.Length; n++)
        {
            var glyph = Glyphs[Chars.IndexOf(code[n])];
            var colour = ((byte)Random.Shared.Next(120), (byte)Random.Shared.Next(120), (byte)Random.Shared.Next(160));
            int left = 6 + n * 28, top = 4 + Random.Shared.Next(6);
            for (int row = 0; row < 7; row++)
            {
                int bits = Convert.ToInt32(glyph.Substring(row * 2, 2), 16);
                for (int col = 0; col < 5; col++)
                    if ((bits & (0x10 >> col)) != 0)
                        for (int d = 0; d < Scale * Scale; d++) Dot(left + col * Scale + d % Scale, top + row * Scale + d / Scale, colour);
            }
        }
        for (int n = 0; n < 60; n++)
            Dot(Random.Shared.Next(Width), Random.Shared.Next(Height), ((byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256)));

        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + px.Length); w.Write(0); w.Write(54);
            w.Write(40); w.Write(Width); w.Write(Height); w.Write((short)1); w.Write((short)24);
            w.Write(0); w.Write(px.Length); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            w.Write(px);
        }
        return "data:image/bmp;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
