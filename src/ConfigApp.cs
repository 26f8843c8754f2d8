/*
 * Starts the app on the first scene load and reapplies the player settings on every load. The
 * static RemoteControl survives scene reloads, so a non-null value means a reload, and startup and
 * the connecting message are skipped. Startup loads the saved JSON config, or writes the defaults
 * when none exists, before creating the RemoteControl. The RemoteControl reports an assigned id
 * through SetId, which saves it.
 */
using UnityEngine;

public class ConfigApp : MonoBehaviour
{
    public class AppConfig
    {
        public string wsUrl = "ws://127.0.0.1:5000";
        public uint statusUpdateMS = 100;
        public bool streamEnabled = true;

        public string appId;
        public int streamFramerate;
    }

    public static RemoteControl remoteControl = null;
    public static AppConfig config = new AppConfig();

    public TrackingMode trackMode;
    public DebugMode debugMode;

    void Start()
    {
        bool wasReconnecting = remoteControl != null;

        if (!wasReconnecting)
            AppStartup();

        remoteControl.LoadedScene();

        if (!wasReconnecting)
            MsgPanel.active.SetMsg("Connecting to server");

        BaseConfigPlayer.config.ConfigStream(config.streamEnabled, config.streamFramerate);
        BaseConfigPlayer.config.SetTrackingMode(trackMode);
        BaseConfigPlayer.config.SetDebugMode(debugMode);
    }

    void OnApplicationQuit()
    {
        remoteControl.Close();
    }

    void AppStartup()
    {
        LoadConfig();
        remoteControl = new RemoteControl(config, SetId);
    }

    void SetId(string id)
    {
        config.appId = id;
        SaveConfig();
    }

    void LoadConfig()
    {
        string strConfig = Utils.LoadConfig();

        if (strConfig != null)
        {
            config = JsonUtility.FromJson<AppConfig>(strConfig);

            // An empty saved id is kept as null.
            if (config.appId.Length == 0)
                config.appId = null;
        }
        else
            SaveConfig();
    }

    void SaveConfig()
    {
        Utils.SaveConfig(JsonUtility.ToJson(config, true));
    }
}
