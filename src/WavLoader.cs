/*
 * Parses a WAV file from disk into a Unity AudioClip in one pass. It checks the RIFF/WAVE header,
 * then walks the chunks by their size fields, keeping the fmt fields and the raw data bytes. Each
 * sample is then scaled to a float of about -1 to 1 and copied into a new clip named after the
 * file. ChunkId reads every four-character tag the walk compares.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ClimbingAxesMod
{
    // Reads a RIFF/WAVE file into an AudioClip: PCM 8, 16, 24 or 32-bit and 32-bit float, any
    // channel count; chunks other than fmt and data are skipped.
    public static class WavLoader
    {
        public static AudioClip LoadFromFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 12 || ChunkId(reader) != "RIFF") throw new InvalidDataException("not a RIFF file");
                // The RIFF size field is read and ignored; the chunk loop stops at the stream's
                // real length instead.
                reader.ReadInt32();
                if (ChunkId(reader) != "WAVE") throw new InvalidDataException("not a WAVE file");

                int format = 0, channels = 0, rate = 0, bits = 0;
                byte[] data = null;
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = ChunkId(reader);
                    uint size = reader.ReadUInt32();
                    // Chunks are padded to an even length, so an odd size skips one more byte: a
                    // 7-byte chunk whose body starts at 20 gives next = 20 + 7 + 1 = 28.
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        // Byte rate and block align are skipped; the sample width comes from bits
                        // alone.
                        reader.ReadInt32();
                        reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        // A data chunk cut short by the end of the file keeps only the bytes that
                        // are there.
                        data = reader.ReadBytes((int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position));
                    }
                    reader.BaseStream.Position = Math.Min(next, reader.BaseStream.Length);
                }

                // A missing fmt chunk leaves channels at 0, so it fails here.
                if (channels == 0 || rate <= 0) throw new InvalidDataException("no valid fmt chunk");
                if (data == null) throw new InvalidDataException("no data chunk");
                bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                if (!pcm && !(format == 3 && bits == 32))
                    throw new InvalidDataException($"unsupported format {format} with {bits} bits");

                int width = bits / 8;
                // Bytes that do not fill a whole frame are dropped: for 16-bit stereo with 10 data
                // bytes, width 2 gives frames 10 / 4 = 2, so 4 samples and 8 bytes are used.
                int frames = data.Length / (width * channels);
                var samples = new float[frames * channels];
                for (int i = 0; i < samples.Length; i++)
                {
                    int o = i * width;
                    // Integer PCM is divided by 2^(bits-1). 8-bit samples are unsigned around 128.
                    // A 24-bit sample is built from three little-endian bytes, with the top byte
                    // sign-extended through sbyte, so bytes 00 00 80 give -8388608 / 8388608 = -1.
                    if (format == 3) samples[i] = BitConverter.ToSingle(data, o);
                    else if (bits == 8) samples[i] = (data[o] - 128) / 128f;
                    else if (bits == 16) samples[i] = BitConverter.ToInt16(data, o) / 32768f;
                    else if (bits == 24) samples[i] = (data[o] | data[o + 1] << 8 | (sbyte)data[o + 2] << 16) / 8388608f;
                    else samples[i] = BitConverter.ToInt32(data, o) / 2147483648f;
                }

                AudioClip clip = AudioClip.Create(Path.GetFileName(path), frames, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }

        private static string ChunkId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
    }
}
