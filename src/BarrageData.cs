/*
 * Loads the recorded barrage animation from barrage.bin and samples it by time. The file holds
 * per-rock timing and radius, one shared list of strictly increasing sample times, and upper-arm,
 * hand and per-rock position tracks that all use those times. Load checks the header, each rock's
 * time order, the sample count and that the file ends right after the last track. Sample
 * interpolates any track.
 */
using System.IO;
using UnityEngine;

namespace LeylineGuardian
{
    public sealed class BarrageData
    {
        public sealed class Rock
        {
            public int Node, Ember;
            public float Fire, OutEnd, Recall, Arrival, Settle, Entry, Radius;
            public Vector3[] Path;
        }

        /// <summary>
        /// Starts at 100 and is lowered to the earliest rock fire time while loading.
        /// </summary>
        public float FirstFire = 100f;
        public Rock[] Rocks;
        public float[] Times;
        public Vector3[] Upper, Hand;

        /// <summary>
        /// Reads count vectors as x, y, z single-precision floats, using BinaryReader's
        /// little-endian layout.
        /// </summary>
        static Vector3[] Vectors(BinaryReader r, int count)
        {
            var result = new Vector3[count];
            for (int i = 0; i < count; i++) result[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return result;
        }

        public static BarrageData Load(string directory)
        {
            var data = new BarrageData();
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(directory, "barrage.bin"))))
            {
                if (new string(r.ReadChars(4)) != "LGBR" || r.ReadInt32() != 1 || r.ReadInt32() != 12) throw new InvalidDataException("Unsupported barrage paths.");
                data.Rocks = new Rock[12];
                for (int i = 0; i < 12; i++)
                {
                    var rock = new Rock { Node = r.ReadInt32(), Ember = r.ReadInt32(), Fire = r.ReadSingle(), OutEnd = r.ReadSingle(), Recall = r.ReadSingle(), Arrival = r.ReadSingle(), Settle = r.ReadSingle(), Entry = r.ReadSingle(), Radius = r.ReadSingle() };
                    // Each rock must satisfy Entry < Fire < OutEnd < Recall < Arrival < Settle,
                    // and its radius must lie strictly between .1 and .7.
                    if (!(rock.Entry < rock.Fire && rock.Fire < rock.OutEnd && rock.OutEnd < rock.Recall && rock.Recall < rock.Arrival && rock.Arrival < rock.Settle && rock.Radius > .1f && rock.Radius < .7f)) throw new InvalidDataException("Invalid barrage timing or radius.");
                    data.Rocks[i] = rock;
                    data.FirstFire = Mathf.Min(data.FirstFire, rock.Fire);
                }
                int count = r.ReadInt32();
                if (count < 2 || count > 10000) throw new InvalidDataException("Invalid barrage sample count.");
                data.Times = new float[count];
                for (int i = 0; i < count; i++) data.Times[i] = r.ReadSingle();
                for (int i = 1; i < count; i++) if (data.Times[i] <= data.Times[i - 1]) throw new InvalidDataException("Unsorted barrage path.");
                data.Upper = Vectors(r, count);
                data.Hand = Vectors(r, count);
                // Tracks follow in file order: upper arm, hand, then each rock's path.
                foreach (var rock in data.Rocks) rock.Path = Vectors(r, count);
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected barrage data.");
            }
            return data;
        }

        /// <summary>
        /// Binary-searches for the samples bracketing time, then interpolates linearly; outside the
        /// recorded span it holds the first or last value. Example: times 0, .5, 1 and time .75
        /// select samples 1 and 2 at weight .5.
        /// </summary>
        public Vector3 Sample(Vector3[] path, float time)
        {
            int low = 0, high = Times.Length - 1;
            while (low + 1 < high) { int mid = (low + high) / 2; if (Times[mid] <= time) low = mid; else high = mid; }
            return Vector3.Lerp(path[low], path[high], Mathf.InverseLerp(Times[low], Times[high], time));
        }
    }
}
