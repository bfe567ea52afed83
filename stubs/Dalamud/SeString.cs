// Stand-in for Dalamud's SeString handling and MemoryHelper. The game's own string encoding is replaced by a plain one
// of this stand-in's: text as UTF-8, and a colour payload as 0x02 'F' <decimal colour key> 0x03.
using System.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;

namespace Dalamud.Game.Text.SeStringHandling
{
    public abstract class Payload
    {
        internal const byte Start = 0x02, End = 0x03, Foreground = (byte)'F';

        public abstract byte[] Encode(bool force = false);
    }

    public class SeString
    {
        public SeString() : this(new List<Payload>()) { }
        public SeString(params Payload[] payloads) : this(payloads.ToList()) { }
        public SeString(List<Payload> payloads) => Payloads = payloads;

        public List<Payload> Payloads { get; }

        public string TextValue => string.Concat(Payloads.OfType<TextPayload>().Select(p => p.Text));

        public byte[] Encode() => Payloads.SelectMany(p => p.Encode()).ToArray();

        public static SeString Parse(ReadOnlySpan<byte> data)
        {
            var payloads = new List<Payload>();
            while (data.Length > 0)
            {
                if (data[0] == Payload.Start)
                {
                    var end = data.IndexOf(Payload.End);
                    // Only foreground-colour payloads are kept, and any other payload between 0x02
                    // and 0x03 is skipped, while Dalamud's parser keeps payloads it does not know
                    // as raw ones.
                    if (data[1] == Payload.Foreground)
                        payloads.Add(new UIForegroundPayload(ushort.Parse(Encoding.ASCII.GetString(data[2..end]))));
                    data = data[(end + 1)..];
                    continue;
                }
                var next = data.IndexOf(Payload.Start);
                if (next < 0) next = data.Length;
                payloads.Add(new TextPayload(Encoding.UTF8.GetString(data[..next])));
                data = data[next..];
            }
            return new SeString(payloads);
        }

        public override string ToString() => TextValue;
    }
}

namespace Dalamud.Game.Text.SeStringHandling.Payloads
{
    public sealed class TextPayload(string? text) : Payload
    {
        public string? Text { get; set; } = text;

        public override byte[] Encode(bool force = false) => Encoding.UTF8.GetBytes(Text ?? string.Empty);
    }

    public sealed class UIForegroundPayload(ushort colorKey) : Payload
    {
        public ushort ColorKey { get; set; } = colorKey;

        public override byte[] Encode(bool force = false) => [Start, Foreground, .. Encoding.ASCII.GetBytes(ColorKey.ToString()), End];
    }
}

namespace Dalamud.Memory
{
    public static unsafe class MemoryHelper
    {
        public static SeString ReadSeStringNullTerminated(nint memoryAddress)
        {
            var ptr = (byte*)memoryAddress;
            var length = 0;
            while (ptr[length] != 0) length++;
            return SeString.Parse(new ReadOnlySpan<byte>(ptr, length));
        }
    }
}
