// Stand-in for Managed DirectX 1.1 DirectSound: no audio device exists here, so nothing is heard;
// buffers read their WAV file and keep volume, position and playing state against the clock.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Priority = 2 }

    [Flags]
    public enum BufferPlayFlags { Default = 0, Looping = 1 }

    public class Device : IDisposable
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }

        public void Dispose()
        {
        }
    }

    public class BufferDescription
    {
        public bool GlobalFocus { get; set; }
        public bool ControlVolume { get; set; }
    }

    public struct BufferStatus
    {
        public bool Playing { get; internal set; }
    }

    public class SecondaryBuffer : IDisposable
    {
        private readonly int length;             // bytes of sound data
        private readonly int bytesPerSecond;
        private readonly Stopwatch clock = new Stopwatch();
        private int startPosition;
        private bool looping;

        /// <summary>
        /// Any value is kept in this stub, unlike DirectSound, which rejects volumes outside -10000
        /// to 0 and rejects volume changes on buffers created without ControlVolume.
        /// </summary>
        public int Volume { get; set; }
        public bool Disposed { get; private set; }

        public SecondaryBuffer(string fileName, BufferDescription description, Device parent)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.ReadBytes(12);           // "RIFF", size, "WAVE"
                while (length == 0)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        reader.ReadBytes(8);
                        bytesPerSecond = reader.ReadInt32();
                        reader.ReadBytes(size - 12);
                    }
                    else if (chunk == "data")
                        length = size;
                    else
                        reader.ReadBytes(size);
                }
            }
        }

        private SecondaryBuffer(SecondaryBuffer original)
        {
            length = original.length;
            bytesPerSecond = original.bytesPerSecond;
            Volume = original.Volume;
        }

        private int PlayedBytes
        {
            get { return startPosition + (int)(clock.Elapsed.TotalSeconds * bytesPerSecond); }
        }

        public BufferStatus Status
        {
            get
            {
                BufferStatus status = new BufferStatus();
                status.Playing = clock.IsRunning && (looping || PlayedBytes < length);
                return status;
            }
        }

        public int PlayPosition
        {
            get { return Status.Playing ? PlayedBytes % length : startPosition; }
        }

        public void SetCurrentPosition(int newPosition)
        {
            startPosition = newPosition;
            if (clock.IsRunning)
                clock.Restart();
        }

        public void Play(int priority, BufferPlayFlags flags)
        {
            if (!Status.Playing)
            {
                startPosition = clock.IsRunning ? 0 : startPosition;
                clock.Restart();
            }
            looping = (flags & BufferPlayFlags.Looping) != 0;
        }

        public void Stop()
        {
            if (clock.IsRunning)
                startPosition = PlayPosition;
            clock.Reset();
        }

        public SecondaryBuffer Clone(Device parent)
        {
            return new SecondaryBuffer(this);
        }

        public void Dispose()
        {
            Stop();
            Disposed = true;
        }
    }
}
