/*
 * Declares a cache of video hashes, audio hashes and clip peaks keyed by file stamp; a video
 * lookup also takes an accuracy level that its put does not.
 */
namespace SelreRa.Core.Decut;

public interface IDecutHashStore
{
    DecutVideoHashes GetVideo(DecutFileStamp stamp, AccuracyLevel level);
    void PutVideo(DecutFileStamp stamp, DecutVideoHashes hashes);
    DecutAudioHashes GetAudio(DecutFileStamp stamp);
    void PutAudio(DecutFileStamp stamp, DecutAudioHashes hashes);
    SelreRa.Core.Audio.ClipPeaks GetPeaks(DecutFileStamp stamp);
    void PutPeaks(DecutFileStamp stamp, SelreRa.Core.Audio.ClipPeaks peaks);
    void Remove(string path);
    void Clear();
    DecutStoreStats Stats();
}

public enum IdentityAgreement { Unknown, Agree, Differ }

/// <summary>
/// Members are powers of two, so tags combine: Trim with Short is 5.
/// </summary>
[Flags]
public enum StretchTags
{
    None = 0,
    Trim = 1,
    Repeat = 2,
    Short = 4,
}

public enum Sureness
{
    Sure,
    Likely,
    Doubtful,
}
