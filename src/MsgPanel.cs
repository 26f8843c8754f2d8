/*
 * Full-screen panel, reached through the static active field, that shows a message on black with a
 * spinning loader, a plain color, or nothing. Turning the loader off also disables this component,
 * which stops the spin in Update.
 */
using UnityEngine;
using UnityEngine.UI;

public class MsgPanel : MonoBehaviour
{
    public static MsgPanel active;

    private const float LOAD_ANIM_PERIOD = 0.6f;

    private Image bg;
    private Text msgText;
    private Transform loadImg;

    void Awake()
    {
        active = this;
    }

    void OnDestroy()
    {
        active = null;
    }

    void Start()
    {
        bg = GetComponent<Image>();
        // Expects the text as the first child and the loader image as the second.
        msgText = transform.GetChild(0).GetComponent<Text>();
        loadImg = transform.GetChild(1);
    }

    void Update() {
        // One full clockwise turn every LOAD_ANIM_PERIOD seconds.
        loadImg.localRotation = Quaternion.Euler(0, 0, -Time.time * 360f / LOAD_ANIM_PERIOD);
    }

    private void SetEnabledLoading(bool enabled)
    {
        this.enabled = enabled;
        loadImg.gameObject.SetActive(enabled);
    }

    public void SetColor(Color color)
    {
        bg.color = color;
        msgText.text = "";
        SetEnabledLoading(false);
    }

    public void SetMsg(string msg)
    {
        msgText.text = msg;
        bg.color = Color.black;
        SetEnabledLoading(true);
    }

    public void Disable()
    {
        msgText.text = "";
        bg.color = Color.clear;
        SetEnabledLoading(false);
    }
}
