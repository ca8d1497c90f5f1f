/*
 * Holds a host-declared configuration for an F1 UDP telemetry source and derives stable identities
 * from it. F1SourceProfile writes its declared fields into a length-prefixed Declaration and
 * hashes that with SHA-256 into Fingerprint; Confirm stores the current fingerprint, and
 * LearningProblem then reports the first unmet condition, or an empty string when none remains.
 * Fields must be set before Confirm, because a later change to any declared field alters
 * Fingerprint and brings back the unconfirmed message. F1Context combines a profile's Declaration
 * with identity fields of an F1NormalizedSample to build keys, a namespace and hashed track and
 * car identities.
 */
using System;

namespace SyvoNor.Core.Games.F1
{
    public enum F1UdpProfile { F1_2025 = 2025, SeasonPack_2026 = 2026 }

    /// <summary>Experimental, caller-confirmed F1 source profile. The host must copy this into its frozen configuration and then call Confirm.</summary>
    public sealed class F1SourceProfile
    {
        public bool Enabled{get;set;}
        public F1UdpProfile UdpProfile{get;set;}=F1UdpProfile.F1_2025;
        public string ExpectedGameName{get;set;}=""; public string ExpectedReaderVariant{get;set;}="";
        public string GameplaySeason{get;set;}=""; public string Patch{get;set;}=""; public string Physics{get;set;}="";
        public string Assists{get;set;}=""; public string Rules{get;set;}=""; public string CarPerformance{get;set;}=""; public string PlayerScope{get;set;}="";
        public string ConfirmationEvidence{get;set;}=""; public string ConfirmedProfileHash{get;set;}="";
        /// <summary>
        /// The defaults of 250 and 2000 ms lie inside the ranges LearningProblem accepts: 50 to
        /// 1000 and 100 to 5000.
        /// </summary>
        public int FreshnessBudgetMs{get;set;}=250; public int LapTimePublicationBudgetMs{get;set;}=2000; public bool PersistOwnBest{get;set;}
        /// <summary>
        /// Shallow copy; every backing field is a string, number, bool or enum, so the copy shares
        /// no mutable state with the source.
        /// </summary>
        public F1SourceProfile Snapshot(){return (F1SourceProfile)MemberwiseClone();}
        /// <summary>
        /// Enabled and ConfirmedProfileHash are left out, so toggling Enabled does not void a
        /// confirmation. Numbers use the invariant culture, so the text and its hash do not vary
        /// with the machine's locale.
        /// </summary>
        public string Declaration{get{return Encode("f1-25",((int)UdpProfile).ToString(System.Globalization.CultureInfo.InvariantCulture),ExpectedGameName,ExpectedReaderVariant,GameplaySeason,Patch,Physics,Assists,Rules,CarPerformance,PlayerScope,ConfirmationEvidence,PersistOwnBest.ToString(),FreshnessBudgetMs.ToString(System.Globalization.CultureInfo.InvariantCulture),LapTimePublicationBudgetMs.ToString(System.Globalization.CultureInfo.InvariantCulture));}}
        public string Fingerprint{get{return Digest(Declaration);}}
        public void Confirm(){ConfirmedProfileHash=Fingerprint;}
        /// <summary>
        /// Checks run in a fixed order and the first failure wins. For example, with Enabled true
        /// and a game name set, blank ConfirmationEvidence returns the unconfirmed message even
        /// when the stored hash matches.
        /// </summary>
        public string LearningProblem{get
        {
            if(!Enabled)return "Experimental F1 disabled";
            // Any int can be cast to the enum, so this rejects values other than the two declared
            // members.
            if(UdpProfile!=F1UdpProfile.F1_2025 && UdpProfile!=F1UdpProfile.SeasonPack_2026)return "Unsupported configured UDP profile";
            if(String.IsNullOrWhiteSpace(ExpectedGameName))return "Select the exact observed F1 game name";
            if(String.IsNullOrWhiteSpace(ConfirmationEvidence) || ConfirmedProfileHash!=Fingerprint)return "Source semantics unconfirmed: coherent pose/pedals/lap clock, UTC PacketTime, local player, valid/pit flags and stable layout/car IDs";
            if(String.IsNullOrWhiteSpace(PlayerScope))return "Local player scope undeclared";
            if(FreshnessBudgetMs<50 || FreshnessBudgetMs>1000 || LapTimePublicationBudgetMs<100 || LapTimePublicationBudgetMs>5000)return "Invalid configured freshness/time publication budget";
            if(PersistOwnBest && (!Known(GameplaySeason) || !Known(Patch) || !Known(Physics) || !Known(Assists) || !Known(Rules) || !Known(CarPerformance)))return "Persistence needs declared season, patch, physics, assists, rules and car performance";
            return "";
        }}
        static bool Known(string s){return !String.IsNullOrWhiteSpace(s) && !String.Equals(s.Trim(),"unknown",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Each value is written as its length in UTF-16 units, a colon and the text, with null
        /// treated as empty. For example, ("ab","",null) gives 2:ab0:0:, and a value containing a
        /// colon cannot blur into its neighbour because the length fixes where it ends.
        /// </summary>
        internal static string Encode(params string[] values){var b=new System.Text.StringBuilder();foreach(var raw in values){var v=raw ?? "";b.Append(v.Length).Append(':').Append(v);}return b.ToString();}
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        internal static string Digest(string value){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
    }

    public sealed class F1NormalizedSample
    {
        public string GameName; public string ReaderVariant;
        public string LayoutId; public string LayoutName; public string CarId; public string CarName;
        public string SessionType; public Guid SessionId; public Guid LapId;
        public DateTime SourceUtc; public DateTime ArrivalUtc; public double ArrivalMs;
        public bool Running; public bool Paused; public bool InMenu; public bool Replay; public bool Spectating;
        public bool Restart; public bool IsLapValid; public bool LapInvalidated; public int InPit; public int InPitLane;
        public int LapNumber; public double[] Coordinates; public double SpeedKmh;
        public double Rpm; public double BrakePct; public double ThrottlePct;
        public double CurrentLapMs; public double LastLapMs; public double ProgressM; public double TrackLengthM;
        public string Gear;
    }

    public sealed class F1Context
    {
        public F1Context(F1SourceProfile profile,F1NormalizedSample sample)
        {
            // Canonical omits SessionId, so Key and Namespace stay the same across sessions with
            // the same profile, game, reader, layout, car and session type. RuntimeKey adds the
            // hyphenated SessionId and so differs for each session.
            Canonical=F1SourceProfile.Encode(profile.Declaration,sample.GameName,sample.ReaderVariant,sample.LayoutId,sample.CarId,sample.SessionType);
            Key=F1SourceProfile.Digest(Canonical); RuntimeKey=F1SourceProfile.Digest(F1SourceProfile.Encode(Canonical,sample.SessionId.ToString("D"))); Namespace="games/f1-25/"+Key;
            // A null LayoutId or CarId is hashed as an empty string, so all such samples share one
            // track or car identity.
            Track=TrackKey.FromTrackId("x-f1-"+F1SourceProfile.Digest(sample.LayoutId??""),sample.LayoutName);
            Car=new CarIdentity("f1-"+F1SourceProfile.Digest(sample.CarId??""),-1,sample.CarName,"",CarCategory.Unknown,false);
            Persistent=profile.PersistOwnBest;
            SourceDescription="F1 normalized / declared UDP "+((int)profile.UdpProfile)+"; configured season="+profile.GameplaySeason+"; observed game="+sample.GameName+"; reader="+sample.ReaderVariant+"; host SessionId="+sample.SessionId.ToString("D")+"; per-channel age unknown";
        }
        public string Key{get;}public string RuntimeKey{get;}public string Canonical{get;}public string Namespace{get;}
        public TrackKey Track{get;}public CarIdentity Car{get;}public bool Persistent{get;}public string SourceDescription{get;}
    }

    public sealed class F1RuntimeSnapshot
    {
        public F1RuntimeSnapshot(string status,double speed,double rpm,int? gear,bool learning,ReferenceRecord reference,int samples,int generation){Status=status;SpeedKmh=speed;Rpm=rpm;Gear=gear;Learning=learning;Reference=reference;Samples=samples;Generation=generation;}
        public string Status{get;}public double SpeedKmh{get;}public double Rpm{get;}public int? Gear{get;}public bool Learning{get;}public ReferenceRecord Reference{get;}public int Samples{get;}public int Generation{get;}
    }
}
