/*
 * Derives stable hex ids for Dashboard comparison records by writing selected fields into a
 * BinaryWriter and hashing the bytes with SHA-256. Geometry covers the track, car, physics era,
 * lap length and the reference points, and Corners adds the corner map and each corner's reference
 * metrics on top of that.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SyvoNor.Core
{
    /// <summary>
    /// Deterministic hash ids for Dashboard comparison records. They hash meaning
    /// and geometry rather than file paths, timestamps, or floating JSON text.
    /// </summary>
    public static class DashboardComparisonIdentity
    {
        public static string Geometry(ReferenceRecord reference)
        {
            return Hash(w => WriteGeometry(w, reference));
        }

        public static string Corners(ReferenceRecord reference, CornerMetricsSet set)
        {
            // Starts with the same bytes as Geometry, so the corner id depends on the geometry as
            // well.
            return Hash(w =>
            {
                WriteGeometry(w, reference);
                if (set == null) return;
                w.Write(set.Map.Version);
                w.Write(set.Map.LapLength);
                for (int i = 0; i < set.Map.Corners.Length; i++)
                {
                    var corner = set.Map.Corners[i];
                    w.Write(corner.Id);
                    w.Write(corner.SegmentStartS);
                    // When there are fewer reference metrics than corners, the missing ones are
                    // written as invalid with a NaN time.
                    var metrics = i < set.Reference.Length ? set.Reference[i] : null;
                    w.Write(metrics != null && metrics.Valid);
                    w.Write(metrics != null ? metrics.SegmentTimeS : double.NaN);
                }
            });
        }

        private static void WriteGeometry(BinaryWriter w, ReferenceRecord r)
        {
            // A null reference writes no bytes at all.
            if (r == null) return;
            w.Write(r.Track.Value);
            w.Write(r.Car.Key);
            w.Write(r.PhysicsEra ?? "");
            w.Write(r.LapLength);
            foreach (var p in r.Points) { w.Write(p.X); w.Write(p.Z); w.Write(p.S); }
        }

        private static string Hash(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            using (var sha = SHA256.Create())
            {
                write(writer);
                writer.Flush();
                // BitConverter gives "AB-CD-…"; removing the dashes leaves 64 uppercase hex
                // characters.
                return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", "");
            }
        }
    }
}
