using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vwp19Control
{
    /// <summary>
    /// VWP-19-4KV2 - command reference (protocol V1.0.9): the vocabulary that was
    /// previously only in the manual, plus the range rules the device itself reports.
    ///
    /// A note on timeouts. The manual gives every command a 1.0 s wait. Many silently take
    /// longer: SET WAL LAY (changing wall shape) keeps the device busy for ~3 s, during which a
    /// SET OUT RES or a second wall layout change is rejected with [Failed], and SET ROT LOD takes
    /// ~8 s, which is why recalling a rotation preset was reported as failing. So commands that
    /// drive the panels are allowed 10 s; a wait that is merely too short shows up as a failure on
    /// a command that succeeds when re-issued by hand.
    /// </summary>
    public static class Api
    {
        public const int TelnetPort = 23;
        public const int DefaultTimeoutMs = 10000;
        public const int MaxLineLength = 128;

        public const string SuccessToken = "[Success]";
        public const string FailedToken = "[Failed]";

        // -- Documented ranges --------------------------------------------------------

        public static readonly string[] VideoSources =
        {
            "Mini DP", "HDMI", "USB-C", "VGA", "YPbPr", "CVBS",
        };

        /// <summary>
        /// Position + 1 is the number SET AUD SRC takes, matching the numbering in Reference, so
        /// the order must follow the device's own.
        /// </summary>
        public static readonly string[] AudioSources = { "Embedded", "Analog L/R", "SPDIF" };

        /// <summary>
        /// Position + 1 is the number SetResolution sends: Resolutions[12], number 13, is
        /// 3840x2160p@60, as in Reference. Reordering or inserting an entry shifts every number
        /// after it.
        /// </summary>
        public static readonly string[] Resolutions =
        {
            "720x480p@60", "720x576p@50", "1280x720p@60", "1280x720p@50",
            "1920x1080i@60", "1920x1080i@50", "1920x1080p@60", "1920x1080p@59",
            "1920x1080p@50", "1920x1080p@30", "1920x1080p@29", "1920x1080p@25",
            "3840x2160p@60", "3840x2160p@50", "3840x2160p@30", "3840x2160p@29",
            "3840x2160p@25", "4096x2160p@60",
        };

        /// <summary>
        /// Each code table is paired by index with the *Names table below it. The builders send the
        /// code and the name is only shown, so both must keep the same length and order.
        /// </summary>
        public static readonly string[] ColorSpaces = { "YUV422", "YUV444", "RGB444" };
        public static readonly string[] ColorSpaceNames = { "YUV 4:2:2", "YUV 4:4:4", "RGB 4:4:4" };

        public static readonly string[] Ranges = { "FULL", "LIMIT" };
        public static readonly string[] RangeNames = { "Full Range (0-255)", "Limited Range (16-235)" };

        public static readonly string[] Flips = { "OFF", "V", "H", "HV" };
        public static readonly string[] FlipNames = { "Off", "Vertical", "Horizontal", "Horizontal + Vertical" };

        /// <summary>
        /// Shared by SetBlackWhiteExt and SetGamma, since both commands take the same four values.
        /// </summary>
        public static readonly string[] Levels = { "OFF", "0.7", "0.6", "0.5" };
        public static readonly string[] LevelNames = { "Off", "1 / 0.7", "1 / 0.6", "1 / 0.5" };

        public static readonly string[] Tones = { "OFF", "SKIN", "GREEN" };
        public static readonly string[] ToneNames = { "Off", "Skin tone", "Green" };

        /// <summary>
        /// SetEdid sends the port as a 1-based number (1 HDMI, 2 DP, 3 USB-C), but the type as text
        /// from EdidTypes.
        /// </summary>
        public static readonly string[] EdidPorts = { "HDMI", "DP", "USB-C" };
        public static readonly string[] EdidTypes = { "FHD", "4K" };
        public static readonly string[] EdidTypeNames = { "1080p (FHD)", "4K UHD" };

        /// <summary>
        /// Layouts the device offers. Everything else goes through SET WAL WIN; cols x rows must
        /// stay within 4x4 for the device to accept a custom layout.
        /// </summary>
        public static readonly WallLayout[] WallLayouts =
        {
            new WallLayout("1X1", 1, 1), new WallLayout("1X2", 1, 2), new WallLayout("1X3", 1, 3),
            new WallLayout("1X4", 1, 4), new WallLayout("2X1", 2, 1), new WallLayout("2X2", 2, 2),
            new WallLayout("2X3", 2, 3), new WallLayout("2X4", 2, 4), new WallLayout("3X1", 3, 1),
            new WallLayout("3X2", 3, 2), new WallLayout("3X3", 3, 3), new WallLayout("4X1", 4, 1),
            new WallLayout("4X2", 4, 2),
            new WallLayout("FULL", 1, 1),
        };

        /// <summary>
        /// Position + 1 is the number SET ROT LAY takes, 1-11.
        /// </summary>
        public static readonly string[] RotationLayouts =
        {
            "3x1 rotated 90°, left", "3x1 rotated 90°, centre", "3x1 rotated 90°, right",
            "3x1 rotated 90°", "3x2 rotated 90°, left", "3x2 rotated 90°, centre",
            "3x2 rotated 90°, right", "3x2 rotated 90°", "Pinwheel", "Hollow square", "Cross",
        };

        public const int Outputs = 9;
        public const int WallWindows = 9;
        public const int RotationWindows = 6;
        public const int PresetCount = 8;
        /// <summary>
        /// The device code a custom wall layout is built on.
        /// </summary>
        public const string CustomWallBase = "3X3";

        public const string RotationNote =
            "Rotation is supported with a source up to 1080p. With a 4K source some displays "
            + "show the unit's own message or go blank.";

        /// <summary>
        /// SET WAL LAY takes about 3 seconds. During that time SET OUT RES, SET OUT TON and a
        /// second SET WAL LAY are all rejected with [Failed] while wall positions are accepted -
        /// so a layout change has to be allowed to settle before anything else is sent.
        /// </summary>
        public const int LayoutSettleMs = 3000;

        public const string Reboot = "SET SYS RBT";
        public const string FactoryReset = "SET SYS RST";

        /// <summary>
        /// Display-only examples. No builder here reads this list, so it has to be kept in step
        /// with the builders by hand.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Reference =
        {
            Ref("SET VID SRC 2", "Video input: 1 DP, 2 HDMI, 3 USB-C, 4 VGA, 5 YPbPr, 6 CVBS"),
            Ref("SET AUD SRC 1", "Audio input: 1 Embedded, 2 L/R, 3 SPDIF"),
            Ref("SET OUT RES ALL 13", "Output resolution 1-18 (13 = 3840x2160p60)"),
            Ref("SET OUT CLR ALL RGB444", "Colour space: YUV422, YUV444, RGB444"),
            Ref("SET OUT RNG ALL FULL", "Colour range: FULL, LIMIT"),
            Ref("SET OUT FLP 1 OFF", "Flip: OFF, V, H, HV"),
            Ref("SET OUT BRI ALL 128", "Brightness 0-255"),
            Ref("SET OUT SAT ALL 128", "Saturation 0-255"),
            Ref("SET OUT CON ALL 128", "Contrast 0-255"),
            Ref("SET OUT HUE ALL 128", "Hue 0-255"),
            Ref("SET OUT BWE ALL OFF", "B/W extension: OFF, 0.7, 0.6, 0.5"),
            Ref("SET OUT GAM ALL OFF", "Gamma: OFF, 0.7, 0.6, 0.5"),
            Ref("SET OUT TON ALL OFF", "Colour tone: OFF, SKIN, GREEN"),
            Ref("SET WAL LAY 3X3", "Wall layout (cols X rows) or FULL"),
            Ref("SET WAL RTE 1 2 3 4 5 6 7 8 9", "HDMI port shown on outputs 1-9"),
            Ref("SET WAL WIN 1 0 0 640 360", "Wall window: win x y w h, in source pixels"),
            Ref("SET WAL SAV 1", "Save wall preset 1-8"),
            Ref("SET WAL LOD 1", "Recall wall preset 1-8"),
            Ref("SET ROT LAY 1", "Fixed rotation layout 1-11"),
            Ref("SET ROT RTE 1 2 3 4 5 6", "Rotation cell shown on outputs 1-6"),
            Ref("SET ROT ANY 1 0 0 640 540 45", "Rotation window: win x y w h angle"),
            Ref("SET ROT SAV 1", "Save rotation preset 1-8"),
            Ref("SET ROT LOD 1", "Recall rotation preset 1-8 (takes ~8 s)"),
            Ref("SET EDI TYP 1 4K", "EDID: 1 HDMI, 2 DP, 3 USB-C; FHD or 4K"),
            Ref("SET NET DHC", "DHCP (applies after reboot)"),
            Ref("SET NET STA 192.168.1.100", "Static IP, /24, gateway .1 (after reboot)"),
            Ref("SET SYS RBT", "Reboot"),
            Ref("SET SYS RST", "Restore factory defaults"),
        };

        private static KeyValuePair<string, string> Ref(string cmd, string text)
        {
            return new KeyValuePair<string, string>(cmd, text);
        }

        // -- Builders -----------------------------------------------------------------

        /// <summary>
        /// Even X only - odd-X windows are silently rejected.
        /// </summary>
        public static int EvenX(int x)
        {
            // Clearing bit 0 rounds down: 641 becomes 640 and 640 stays. A negative odd value
            // moves away from zero, so -3 becomes -4.
            return x & ~1;
        }

        /// <summary>
        /// The layout to build on reset. Built rather than fetched, so it carries the requested
        /// grid whatever the device happens to report.
        /// </summary>
        public static WallLayout CustomWallLayout(int cols, int rows)
        {
            // The code is always CustomWallBase whatever the grid, so SET WAL LAY sends 3X3. Only
            // Cols, Rows and the label carry the requested shape.
            return new WallLayout(CustomWallBase, cols, rows, true);
        }

        /// <summary>
        /// Index of the layout's table entry, or -1.
        /// </summary>
        public static int FindWallLayout(int cols, int rows)
        {
            for (int i = 0; i < WallLayouts.Length; i++)
            {
                // FULL is skipped because it also records 1x1; a 1x1 request must find the 1X1
                // entry at index 0.
                if (!WallLayouts[i].IsFull && WallLayouts[i].Cols == cols && WallLayouts[i].Rows == rows)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The side bezel at width 1920 is 200 px, the top bezel at height 1080 is 120 px; both
        /// scale linearly.
        /// </summary>
        public static int MaxSideBezel(int sourceWidth)
        {
            // Integer division truncates: 3840 gives 400, and 1280 gives 133 (133.3).
            return (sourceWidth * 200) / 1920;
        }

        public static int MaxTopBezel(int sourceHeight)
        {
            // 2160 gives 240, and 720 gives 80.
            return (sourceHeight * 120) / 1080;
        }

        /// <summary>
        /// Windows in a mosaic share the free space equally, so a bezel is not set as a pixel
        /// count: it is derived from the size the window works out to.
        /// </summary>
        public static int BezelWindowSize(int canvas, int count, int bezel)
        {
            // count must be at least 1. Example: canvas 1920, 3 windows, bezel 30 gives (1920 -
            // 60) / 3 = 620. Truncation lets neighbouring bezels give the same size, so bezel 29
            // also gives 620.
            return (canvas - (count - 1) * bezel) / count;
        }

        /// <summary>
        /// The smallest bezel up to <paramref name="max"/> whose window works out to
        /// <paramref name="size"/>. Where no bezel in the range produces that window exactly,
        /// it falls back to the nearest the windows allow.
        /// </summary>
        public static int BezelOf(int canvas, int count, int size, int max)
        {
            // A single window has no gap to derive. Returning here also keeps count - 1 below from
            // being zero.
            if (count < 2)
            {
                return 0;
            }
            // Scanning upward returns the smallest match. For canvas 1920, 3 windows, size 620,
            // bezels 29 and 30 both fit and 29 is returned.
            for (int bezel = 0; bezel <= max; bezel++)
            {
                if (BezelWindowSize(canvas, count, bezel) == size)
                {
                    return bezel;
                }
            }
            // Solves canvas = count * size + (count - 1) * bezel for the bezel, then clamps the
            // result to 0..max. Canvas 1920, 2 windows, size 1000 gives -80, which is returned as
            // 0. Math.Round sends a .5 result to the even neighbour.
            int nearest = (int)Math.Round((double)(canvas - count * size) / (count - 1));
            return Math.Max(0, Math.Min(max, nearest));
        }

        public static string Out(int output)
        {
            // 0 stands for all outputs; any other value is sent as its number, with no range
            // check.
            return output == 0 ? "ALL" : output.ToString(CultureInfo.InvariantCulture);
        }

        public static string SetVideoSource(int src)
        {
            return "SET VID SRC " + src;
        }

        public static string SetAudioSource(int src)
        {
            return "SET AUD SRC " + src;
        }

        /// <summary>res is 1-based (Resolutions[res-1]).</summary>
        public static string SetResolution(int output, int res)
        {
            // res is sent as given, unlike the index-based builders below, so callers pass the
            // 1-based number rather than the table index.
            return "SET OUT RES " + Out(output) + " " + res;
        }

        public static string SetColorSpace(int output, int index)
        {
            // index is 0-based into ColorSpaces; an index outside the table throws before any text
            // is built.
            return "SET OUT CLR " + Out(output) + " " + ColorSpaces[index];
        }

        public static string SetRange(int output, int index)
        {
            return "SET OUT RNG " + Out(output) + " " + Ranges[index];
        }

        public static string SetFlip(int output, int index)
        {
            return "SET OUT FLP " + Out(output) + " " + Flips[index];
        }

        /// <summary>Black / white extension.</summary>
        public static string SetBlackWhiteExt(int output, int index)
        {
            return "SET OUT BWE " + Out(output) + " " + Levels[index];
        }

        public static string SetGamma(int output, int index)
        {
            return "SET OUT GAM " + Out(output) + " " + Levels[index];
        }

        public static string SetTone(int output, int index)
        {
            return "SET OUT TON " + Out(output) + " " + Tones[index];
        }

        public static string SetPicture(string attr, int output, int value)
        {
            // attr is the three-letter code such as BRI, SAT, CON or HUE. value is sent unchecked,
            // and Reference gives the range as 0-255.
            return "SET OUT " + attr + " " + Out(output) + " " + value;
        }

        public static string SetWallLayout(WallLayout layout)
        {
            // A custom layout sends CustomWallBase here, not its grid.
            return "SET WAL LAY " + layout.Code;
        }

        /// <summary>Which HDMI source port each wall window shows.</summary>
        public static string SetWallRoute(int[] cells)
        {
            // Entries follow output order, the first entry for output 1; the count is not checked
            // against WallWindows.
            return "SET WAL RTE " + Join(cells);
        }

        public static string SetWallWindow(int window, int x, int y, int w, int h)
        {
            // Only x is forced even; y, w and h go as given.
            return "SET WAL WIN " + Join(new[] { window, EvenX(x), y, w, h });
        }

        public static string SaveWallPreset(int n) { return "SET WAL SAV " + n; }
        public static string LoadWallPreset(int n) { return "SET WAL LOD " + n; }

        public static string SetRotationLayout(int n) { return "SET ROT LAY " + n; }

        /// <summary>Which HDMI source port each fixed rotation cell shows.</summary>
        public static string SetRotationRoute(int[] cells)
        {
            return "SET ROT RTE " + Join(cells);
        }

        public static string SetRotationWindow(int window, int x, int y, int w, int h, int angle)
        {
            // As with wall windows, x is made even, and the angle is sent unchecked.
            return "SET ROT ANY " + Join(new[] { window, EvenX(x), y, w, h, angle });
        }

        public static string SaveRotationPreset(int n) { return "SET ROT SAV " + n; }
        public static string LoadRotationPreset(int n) { return "SET ROT LOD " + n; }

        /// <summary>port index 1-3 (EdidPorts), typeIndex into EdidTypes.</summary>
        public static string SetEdid(int port, int typeIndex)
        {
            // port goes out as given (1-based), while typeIndex is 0-based into EdidTypes.
            return "SET EDI TYP " + port + " " + EdidTypes[typeIndex];
        }

        public static string NetworkDhcp() { return "SET NET DHC"; }
        /// <summary>
        /// ip is not checked here; IsValidIPv4 is the check available to callers.
        /// </summary>
        public static string NetworkStatic(string ip) { return "SET NET STA " + ip; }

        /// <summary>
        /// Recalling a rotation preset takes about 8 s, so it gets a longer wait than the
        /// 10 s default every other command uses.
        /// </summary>
        public static int TimeoutFor(string command)
        {
            // Normalizing first means spacing or case differences still get the longer wait. 20 s
            // covers the ~8 s recall, and every other command gets DefaultTimeoutMs.
            string n = Normalize(command);
            return n.StartsWith("SET ROT LOD", StringComparison.Ordinal)
                ? 20000
                : DefaultTimeoutMs;
        }

        /// <summary>
        /// Whitespace-only differences are not distinct commands - the device parses tokens, so
        /// guards and cache keys must not treat "SET  WAL LAY 3X3" as new.
        /// </summary>
        public static string Normalize(string command)
        {
            // A null command throws here. Example: " set  wal\tlay 3x3 " becomes "SET WAL LAY
            // 3X3", so case differences are not distinct either.
            string[] tokens = command.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", tokens).ToUpperInvariant();
        }

        /// <summary>
        /// Strict dotted-quad, each octet 0-255 with no sign and no fewer groups.
        /// </summary>
        public static bool IsValidIPv4(string text)
        {
            // Null is treated as empty, which gives one group and fails. Only the ends are
            // trimmed.
            string[] parts = (text ?? "").Trim().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            int value;
            foreach (string p in parts)
            {
                // NumberStyles.None rejects signs and inner spaces. The length cap rejects "0001",
                // but a leading zero within three digits, such as "010", passes as 10.
                if (p.Length == 0 || p.Length > 3
                    || !int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                    || value > 255)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The gateway paired with an address: the .1 host of its /24 network, or empty when
        /// the address is not valid.
        /// </summary>
        public static string GatewayFor(string ip)
        {
            if (!IsValidIPv4(ip))
            {
                return "";
            }
            string[] p = ip.Trim().Split('.');
            return int.Parse(p[0]) + "." + int.Parse(p[1]) + "." + int.Parse(p[2]) + ".1";
        }

        private static string Join(int[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Invariant formatting keeps the digits plain whatever the machine's culture.
                parts[i] = values[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// A wall layout: the device code and the grid of columns and rows it stands for.
    /// </summary>
    public sealed class WallLayout
    {
        public readonly string Code;
        public readonly int Cols;
        public readonly int Rows;

        /// <summary>
        /// A layout this app built rather than one of the device's own; its label says so.
        /// </summary>
        public readonly bool IsCustom;

        public WallLayout(string code, int cols, int rows) : this(code, cols, rows, false)
        {
        }

        public WallLayout(string code, int cols, int rows, bool isCustom)
        {
            Code = code;
            Cols = cols;
            Rows = rows;
            IsCustom = isCustom;
        }

        /// <summary>
        /// Full is decided by the code alone, not by the grid, so the 1X1 layout is not Full even
        /// though it is also 1x1.
        /// </summary>
        public bool IsFull { get { return Code == "FULL"; } }
        public string Label
        {
            get
            {
                if (IsFull)
                {
                    return "Full";
                }
                // This is what lets a layout built on 3X3 show the grid it stands for, e.g.
                // "Custom 2x3".
                return IsCustom ? "Custom " + Cols + "x" + Rows : Cols + "x" + Rows;
            }
        }
    }
}
