// Plain stand-in of Unity's VideoPlayer that src/ calls (the engine and its decoder can't be had here):
// it prepares from a URL or a file path by reading the MP4's own header (length, frame count, frame
// rate) and advances its time while it plays. No picture is decoded.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Video
{
    /// <summary>
    /// Prepare reads the header on a worker thread and posts the result to EngineHost.Context. It
    /// drops the result when url or Stop has raised the attempt counter in the meantime, and logs
    /// an error instead when reading fails. ReadHeader steps into container boxes and reads the
    /// rest whole: mvhd sets length, and the first video track's stsz sample count sets frameCount,
    /// with frameRate as that count over the track's mdhd seconds. EngineUpdate then advances time
    /// by each frame's delta up to length, where playing ends.
    /// </summary>
    public class VideoPlayer : Behaviour
    {
        static readonly HttpClient client = new HttpClient();
        string source;
        int preparing;
        bool playing;
        double current;

        public string url
        {
            get => source;
            set { source = value; Unprepare(); }
        }

        public bool isPrepared { get; private set; }
        public bool isPlaying => playing && isPrepared;
        public double length { get; private set; }
        public ulong frameCount { get; private set; }
        public float frameRate { get; private set; }

        public double time
        {
            get => current;
            set => current = Math.Max(0, isPrepared ? Math.Min(value, length) : value);
        }

        public void Prepare()
        {
            if (isPrepared || preparing > 0) return;
            int attempt = ++preparing;
            string from = source;
            Task.Run(() => ReadHeader(from)).ContinueWith(t => EngineHost.Context.Post(_ =>
            {
                if (attempt != preparing) return;
                preparing = 0;
                if (t.IsFaulted) { Debug.LogError("VideoPlayer cannot read " + from + ": " + t.Exception.InnerException.Message); return; }
                (length, frameCount, frameRate) = t.Result;
                isPrepared = true;
            }, null));
        }

        public void Play() { Prepare(); playing = true; }
        public void Pause() => playing = false;

        /// <summary>Stops, goes back to the start and lets the prepared video go.</summary>
        public void Stop()
        {
            playing = false;
            current = 0;
            Unprepare();
        }

        void Unprepare()
        {
            isPrepared = false;
            preparing = preparing > 0 ? preparing + 1 : 0;
            length = 0;
        }

        internal override void EngineUpdate(float deltaTime)
        {
            if (!isPlaying) return;
            current = Math.Min(current + deltaTime, length);
            if (current >= length) playing = false;
        }

        static async Task<(double, ulong, float)> ReadHeader(string from)
        {
            using Stream s = from.StartsWith("http") ? await OpenUrl(from) : File.OpenRead(from);
            double length = 0, trackSeconds = 0;
            ulong frames = 0;
            float rate = 0;
            bool video = false;
            // Walks the boxes: moov, trak, mdia, minf and stbl are read into; mvhd gives the length,
            // a track's mdhd its duration, hdlr its kind, and the first video track's stsz its frame count.
            long position = 0, moovEnd = long.MaxValue;
            while (position < moovEnd)
            {
                var head = Read(s, 8);
                if (head == null) break;
                long size = BigEndian(head, 0, 4);
                string type = Encoding.ASCII.GetString(head, 4, 4);
                position += size;
                if (type == "moov") moovEnd = position;
                if (type == "moov" || type == "trak" || type == "mdia" || type == "minf" || type == "stbl")
                {
                    position -= size - 8;
                    continue;
                }
                var b = Read(s, (int)size - 8);
                if (b == null) break;
                if (type == "mvhd" || type == "mdhd")
                {
                    bool v1 = b[0] == 1;
                    double scale = BigEndian(b, v1 ? 20 : 12, 4), duration = BigEndian(b, v1 ? 24 : 16, v1 ? 8 : 4);
                    if (type == "mvhd") length = duration / scale; else trackSeconds = duration / scale;
                }
                else if (type == "hdlr") video = Encoding.ASCII.GetString(b, 8, 4) == "vide";
                else if (type == "stsz" && video && frames == 0)
                {
                    frames = (ulong)BigEndian(b, 8, 4);
                    rate = (float)(frames / trackSeconds);
                }
            }
            if (length <= 0 || frames == 0) throw new InvalidDataException("no MP4 video header");
            return (length, frames, rate);
        }

        static async Task<Stream> OpenUrl(string from)
        {
            var response = await client.GetAsync(from, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        static byte[] Read(Stream s, int count)
        {
            var b = new byte[count];
            try { s.ReadExactly(b, 0, count); } catch (EndOfStreamException) { return null; }
            return b;
        }

        static long BigEndian(byte[] b, int at, int count)
        {
            long v = 0;
            for (int i = 0; i < count; i++) v = v << 8 | b[at + i];
            return v;
        }
    }
}
