/*
 * Stores one step's time stamp and moves it to and from a fixed binary layout. WriteBin and the
 * reader constructor must stay matched field by field, guarded by a leading version byte, and
 * SameAs compares two stamps field by field.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Hi.Common;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// 单步仿真运行时的时间戳轴。
    /// <see cref="Timecode"/> 为相对于工序起点的可比较墙钟偏移；
    /// <see cref="Instant"/> 为可选的绝对墙钟时刻；
    /// <see cref="IsInterpolated"/> 在时间在相邻样本点之间插值得到时为 <see langword="true"/>。
    /// </summary>
    public class StepActualTime : IWriteBin
    {
        internal const byte BinaryVersion = 1;

        /// <summary>
        /// Compares raw ticks and, for Instant, also the Kind, which plain DateTime equality
        /// ignores; equal ticks marked Utc in one stamp and Local in the other are not the same. A
        /// null other never matches, while a missing Instant on both sides does.
        /// </summary>
        internal bool SameAs(StepActualTime? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            DateTime? thisInstant = Instant;
            DateTime? otherInstant = other.Instant;
            if (Timecode.Ticks == other.Timecode.Ticks && thisInstant.HasValue == otherInstant.HasValue &&
                (!thisInstant.HasValue || (thisInstant.Value.Ticks == otherInstant!.Value.Ticks && thisInstant.Value.Kind == otherInstant.Value.Kind)) &&
                IsInterpolated == other.IsInterpolated)
            {
                return true;
            }

            return false;
        }
        
        public StepActualTime()
        {

        }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(BinaryVersion);
            writer.Write(Timecode.Ticks);
            DateTime? instant = Instant;
            writer.Write(instant.HasValue);
            // An absent instant still writes zero ticks and a zero kind byte, so every payload is
            // 20 bytes: 1 version, 8 timecode, 1 flag, 8 instant ticks, 1 kind and 1 interpolation
            // flag.
            writer.Write(instant.HasValue ? instant.Value.Ticks : 0L);
            writer.Write(instant.HasValue ? (byte)instant.Value.Kind : (byte)0);
            writer.Write(IsInterpolated);
        }

        public StepActualTime(BinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version != BinaryVersion)
            {
                throw new InvalidDataException(
                    $"{nameof(StepActualTime)} unsupported payload version: {version}, expected: {BinaryVersion}.");
            }

            Timecode = TimeSpan.FromTicks(reader.ReadInt64());
            bool hasInstant = reader.ReadBoolean();
            // Ticks and kind are read even when hasInstant is false, which keeps the reader
            // aligned with the fixed layout before the last flag.
            long instantTicks = reader.ReadInt64();
            byte kindByte = reader.ReadByte();
            if (hasInstant)
            {
                // Kind bytes above 2 (Local) are rejected, and out-of-range ticks raise
                // InvalidDataException here instead of reaching the DateTime constructor.
                if (kindByte > (byte)DateTimeKind.Local)
                {
                    throw new InvalidDataException(
                        $"Invalid {nameof(DateTimeKind)} value: {kindByte}.");
                }

                if (instantTicks < 0L || instantTicks > DateTime.MaxValue.Ticks)
                {
                    throw new InvalidDataException(
                        $"DateTime ticks out of range: {instantTicks} (valid range is 0..{DateTime.MaxValue.Ticks}).");
                }

                Instant = new DateTime(instantTicks, (DateTimeKind)kindByte);
            }

            IsInterpolated = reader.ReadBoolean();
        }

        /// <summary>
        /// 相对于工序起点的可比较墙钟偏移。
        /// </summary>
        public TimeSpan Timecode { get; set; }

        /// <summary>
        /// 可选的绝对墙钟时刻，可能为 <see langword="null"/>。
        /// </summary>
        public DateTime? Instant { get; set; }

        /// <summary>
        /// 时间是否由相邻样本点插值得到，而非实时采样。
        /// </summary>
        public bool IsInterpolated { get; set; }
    }
}
