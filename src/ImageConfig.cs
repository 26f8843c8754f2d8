/// <summary>
/// Image settings: the shared media options plus a display duration.
/// </summary>
[System.Serializable]
public class ImageConfig : BaseMediaStimConfig
{
    public float duration;
}
