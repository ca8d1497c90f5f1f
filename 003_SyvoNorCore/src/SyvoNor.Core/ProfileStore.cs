/*
 * Maps a car, a track or a track-and-car pair to a fixed relative path under one FileStore, then
 * loads or saves a KeyValueFile there. Each save passes a header text naming the profile kind.
 * Load and save of a kind share one path builder, so a saved profile is read back from the path it
 * was written to.
 */
namespace SyvoNor.Core
{
    /// <summary>Key=value profiles per car (cars/&lt;car&gt;/car.csv), per track (tracks/&lt;t&gt;/track.csv)
    /// and per track and car (tracks/&lt;t&gt;/&lt;car&gt;/pair.csv), beside ReferenceStore's files.</summary>
    public sealed class ProfileStore
    {
        private readonly FileStore _root;

        public ProfileStore(FileStore root) { _root = root; }

        public KeyValueFile LoadCar(CarIdentity car) { return KeyValueFile.Load(_root, CarPath(car)); }
        public void SaveCar(CarIdentity car, KeyValueFile file) { file.Save(_root, CarPath(car), "SyvoNor car profile"); }

        public KeyValueFile LoadTrack(TrackKey track) { return KeyValueFile.Load(_root, TrackPath(track)); }
        public void SaveTrack(TrackKey track, KeyValueFile file) { file.Save(_root, TrackPath(track), "SyvoNor track profile"); }

        public KeyValueFile LoadPair(TrackKey track, CarIdentity car) { return KeyValueFile.Load(_root, PairPath(track, car)); }
        public void SavePair(TrackKey track, CarIdentity car, KeyValueFile file) { file.Save(_root, PairPath(track, car), "SyvoNor track and car profile"); }

        /// <summary>
        /// Segments come straight from car.Key and track.Value, so pair files sit inside the
        /// track's folder, one subfolder per car.
        /// </summary>
        private static string CarPath(CarIdentity car) { return "cars/" + car.Key + "/car.csv"; }
        private static string TrackPath(TrackKey track) { return "tracks/" + track.Value + "/track.csv"; }
        private static string PairPath(TrackKey track, CarIdentity car) { return "tracks/" + track.Value + "/" + car.Key + "/pair.csv"; }
    }
}
