/*
 * Writes a Motion-JPEG AVI: one video stream whose frames are whole JPEG images. The RIFF headers
 * (hdrl with avih, strh and a BITMAPINFOHEADER of compression MJPG) go out first with room for the
 * frame count and rate; each AddFrame appends a '00dc' chunk to the movi list; Close writes the
 * idx1 index and fills in the sizes, the frame count and the rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StartlePPI.Video
{
    public sealed class MjpegAviWriter
    {
        private readonly BinaryWriter _out;
        private readonly int _width, _height;
        private readonly List<(int Offset, int Size)> _index = new List<(int, int)>();
        private long _moviStart;
        private int _maxFrame;

        public int FrameCount => _index.Count;

        public MjpegAviWriter(string path, int width, int height)
        {
            _width = width;
            _height = height;
            _out = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
            WriteHeaders(0);
            FourCC("LIST");
            _out.Write(0);
            _moviStart = _out.BaseStream.Position;
            FourCC("movi");
        }

        private void FourCC(string code) => _out.Write(Encoding.ASCII.GetBytes(code));

        /// <summary>The RIFF header and the hdrl list, 224 bytes, at the start of the file.</summary>
        private void WriteHeaders(double fps)
        {
            int rate = (int)Math.Round(fps * 1000);
            FourCC("RIFF");
            _out.Write((int)Math.Max(0, _out.BaseStream.Length - 8));
            FourCC("AVI ");
            FourCC("LIST");
            _out.Write(192);
            FourCC("hdrl");
            FourCC("avih");
            _out.Write(56);
            _out.Write(fps > 0 ? (int)Math.Round(1000000 / fps) : 0);
            _out.Write(fps > 0 ? (int)(_maxFrame * fps) : 0);
            _out.Write(0);
            _out.Write(0x10);                     // AVIF_HASINDEX
            _out.Write(FrameCount);
            _out.Write(0);
            _out.Write(1);
            _out.Write(_maxFrame);
            _out.Write(_width);
            _out.Write(_height);
            _out.Write(new byte[16]);
            FourCC("LIST");
            _out.Write(116);
            FourCC("strl");
            FourCC("strh");
            _out.Write(56);
            FourCC("vids");
            FourCC("MJPG");
            _out.Write(0);
            _out.Write(0);
            _out.Write(0);
            _out.Write(1000);                     // scale: the rate is in frames per 1000 s
            _out.Write(rate);
            _out.Write(0);
            _out.Write(FrameCount);
            _out.Write(_maxFrame);
            _out.Write(-1);
            _out.Write(0);
            _out.Write((short)0);
            _out.Write((short)0);
            _out.Write((short)_width);
            _out.Write((short)_height);
            FourCC("strf");
            _out.Write(40);
            _out.Write(40);
            _out.Write(_width);
            _out.Write(_height);
            _out.Write((short)1);
            _out.Write((short)24);
            FourCC("MJPG");
            _out.Write(_width * _height * 3);
            _out.Write(new byte[16]);
        }

        /// <summary>Appends one JPEG image as the next frame.</summary>
        public void AddFrame(byte[] jpeg, int offset, int count)
        {
            _index.Add(((int)(_out.BaseStream.Position - _moviStart), count));
            _maxFrame = Math.Max(_maxFrame, count);
            FourCC("00dc");
            _out.Write(count);
            _out.Write(jpeg, offset, count);
            if (count % 2 != 0) _out.Write((byte)0);
        }

        /// <summary>Writes the index and the final headers at fps frames a second, and closes the file.</summary>
        public void Close(double fps)
        {
            long moviEnd = _out.BaseStream.Position;
            FourCC("idx1");
            _out.Write(_index.Count * 16);
            foreach (var (frameOffset, size) in _index)
            {
                FourCC("00dc");
                _out.Write(0x10);                 // AVIIF_KEYFRAME
                _out.Write(frameOffset);
                _out.Write(size);
            }
            _out.Seek(0, SeekOrigin.Begin);
            WriteHeaders(fps);
            FourCC("LIST");
            _out.Write((int)(moviEnd - _moviStart));
            _out.Close();
        }
    }
}
