/*
 * Saves and restores the clock memory as a small JSON object. TrySave serializes a ClockState,
 * writes it to a sibling .tmp file, flushes it to the device and then moves it over the real path,
 * so a reader sees either the old file or the new one. Load refuses a missing or oversized file
 * and passes the bytes to Parse. Parse accepts only the schema Serialize emits, and any deviation
 * or exception along the way yields ClockState.Empty.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SyveZa.Core
{
    /// <summary>
    /// Crash-safe persistence of the clock memory: temp file + FlushToDisk + atomic move,
    /// a hard size ceiling checked before reading, and a strict schema whose any violation
    /// means the empty state (a corrupt file degrades to a stock client, never to a wrong
    /// estimate).
    /// </summary>
    public sealed class ClockStateFile
    {
        /// <summary>
        /// Written as the v field and required on read; a file carrying any other version, such as
        /// 2, loads as empty.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// 64 KiB (65536 bytes), compared with the file length before reading, so an oversized file
        /// is never loaded into memory.
        /// </summary>
        public const int MaxBytes = 64 * 1024;
        private const string KeyVersion = "v";
        private const string KeyOffset = "offset_secs";
        private const string KeyMeasuredAt = "measured_at";
        private const string KeyOrigin = "origin";
        private const string KeyAttemptedAt = "attempted_at";

        public ClockStateFile(string path)
        {
            // The constructor is the only throwing point; Load and TrySave report failure through
            // their return values.
            ArgumentException.ThrowIfNullOrEmpty(path);
            this.Path = path;
        }

        public string Path { get; }

        public ClockState Load()
        {
            try
            {
                if (!File.Exists(this.Path))
                {
                    return ClockState.Empty;
                }

                var info = new FileInfo(this.Path);
                if (info.Length > MaxBytes)
                {
                    return ClockState.Empty;
                }

                byte[] bytes = File.ReadAllBytes(this.Path);
                return Parse(bytes);
            }
            catch (Exception)
            {
                return ClockState.Empty;
            }
        }

        /// <summary>Best-effort save; false when the disk refuses this moment.</summary>
        public bool TrySave(ClockState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            string temporary = this.Path + ".tmp";
            try
            {
                string? directory = System.IO.Path.GetDirectoryName(this.Path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                byte[] bytes = Serialize(state);
                using (var stream = new FileStream(
                    temporary,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to the storage device, so the following move
                    // cannot expose a file whose contents were still only cached.
                    stream.Flush(true);
                }

                // The previous file stays untouched until this single replacing move.
                File.Move(temporary, this.Path, overwrite: true);
                return true;
            }
            catch (Exception)
            {
                try
                {
                    // Cleanup of the partial temp file is itself best-effort; a failure here is
                    // swallowed so TrySave still returns false.
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }
        }

        /// <summary>Strict parse: exactly the known fields, or the empty state.</summary>
        public static ClockState Parse(ReadOnlySpan<byte> utf8Json)
        {
            try
            {
                // Comments are disallowed, so a hand-edited file containing comments fails to
                // parse and loads as empty.
                var reader = new Utf8JsonReader(utf8Json, new JsonReaderOptions
                {
                    CommentHandling = JsonCommentHandling.Disallow,
                });
                using JsonDocument document = JsonDocument.ParseValue(ref reader);
                // ParseValue consumes exactly one JSON value; any token after it means extra
                // content and rejects the file.
                if (reader.Read())
                {
                    return ClockState.Empty;
                }

                return FromElement(document.RootElement) ?? ClockState.Empty;
            }
            catch (JsonException)
            {
                return ClockState.Empty;
            }
            catch (ArgumentException)
            {
                return ClockState.Empty;
            }
        }

        public static byte[] Serialize(ClockState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions()))
            {
                writer.WriteStartObject();
                writer.WriteNumber(KeyVersion, Version);
                // offset_secs is always written, while the optional fields appear only when set,
                // matching FromElement reading an absent field as null.
                writer.WriteNumber(KeyOffset, state.OffsetSecs);
                if (state.MeasuredAt is double measured)
                {
                    writer.WriteNumber(KeyMeasuredAt, measured);
                }

                if (state.Origin != null)
                {
                    writer.WriteString(KeyOrigin, state.Origin);
                }

                if (state.AttemptedAt is double attempted)
                {
                    writer.WriteNumber(KeyAttemptedAt, attempted);
                }

                writer.WriteEndObject();
            }

            return stream.ToArray();
        }

        private static ClockState? FromElement(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The seen flags reject a repeated key, which EnumerateObject yields as separate
            // properties; {"v":1,"v":1} loads as empty.
            bool seenVersion = false;
            bool seenOffset = false;
            bool seenMeasured = false;
            bool seenOrigin = false;
            bool seenAttempted = false;

            double? measuredAt = null;
            double? attemptedAt = null;
            string? origin = null;
            int offset = 0;

            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.NameEquals(KeyVersion))
                {
                    if (seenVersion || property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out int version) || version != Version)
                    {
                        return null;
                    }

                    seenVersion = true;
                }
                else if (property.NameEquals(KeyOffset))
                {
                    // The offset must fit an Int32 and stay strictly below
                    // ClockSync.MaxPlausibleOffsetSecs in magnitude; a fractional value such as
                    // 1.5 fails TryGetInt32 and rejects the whole file.
                    if (seenOffset || property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out offset)
                        || Math.Abs((double)offset) >= ClockSync.MaxPlausibleOffsetSecs)
                    {
                        return null;
                    }

                    seenOffset = true;
                }
                else if (property.NameEquals(KeyMeasuredAt))
                {
                    if (seenMeasured || !TryPositive(property.Value, out double? value))
                    {
                        return null;
                    }

                    measuredAt = value;
                    seenMeasured = true;
                }
                else if (property.NameEquals(KeyAttemptedAt))
                {
                    if (seenAttempted || !TryPositive(property.Value, out double? value))
                    {
                        return null;
                    }

                    attemptedAt = value;
                    seenAttempted = true;
                }
                else if (property.NameEquals(KeyOrigin))
                {
                    // A non-string origin rejects the file, but a string that
                    // ClockSync.AcceptsOrigin refuses only drops the origin and keeps the rest.
                    if (seenOrigin || property.Value.ValueKind != JsonValueKind.String)
                    {
                        return null;
                    }

                    string? value = property.Value.GetString();
                    origin = ClockSync.AcceptsOrigin(value) ? value : null;
                    seenOrigin = true;
                }
                else
                {
                    // Any unknown key rejects the file rather than being ignored.
                    return null;
                }
            }

            // Version is the only required key; {"v":1} alone loads as offset 0 with no timestamps
            // or origin.
            if (!seenVersion)
            {
                return null;
            }

            return new ClockState(offset, measuredAt, origin, attemptedAt);
        }

        /// <summary>
        /// Non-numbers and non-finite numbers fail; finite values pass but only positive ones are
        /// kept, so {"v":1,"measured_at":-5} loads with MeasuredAt null instead of being rejected.
        /// </summary>
        private static bool TryPositive(JsonElement value, out double? result)
        {
            result = null;
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number)
                || !double.IsFinite(number))
            {
                return false;
            }

            result = number > 0 ? number : null;
            return true;
        }
    }
}
