/// <summary>
/// Video settings: the shared media options plus playback speed and audio.
/// </summary>
[System.Serializable]
public class VideoConfig : BaseMediaStimConfig
{
    public float playbackSpeed;
    public bool audioEnabled;
}
