/*
 * Holds helpers for timers on thread-pool tasks, HTTP GET with main-thread delivery, file
 * download, and reading and writing the local config file. It also holds browser interop types
 * that pass GCHandle pointers to static callbacks so the instance or action can be found again.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Text;

public static class Utils {
    /// <summary>
    /// Relative to the process working directory.
    /// </summary>
    private static string WS_CONFIG_FILE = "./config.json";

    public delegate void BasicCallbackType(IntPtr obj);

    [AOT.MonoPInvokeCallback(typeof(Utils.BasicCallbackType))]
    public static void CallActionCallback(IntPtr obj) {
        (GCHandle.FromIntPtr(obj).Target as Action)();
        GCHandle.FromIntPtr(obj).Free();
    }

    // does not free memory (Browser)
    [AOT.MonoPInvokeCallback(typeof(Utils.BasicCallbackType))]
    public static void CallActionCallbackNoFree(IntPtr obj) {
        (GCHandle.FromIntPtr(obj).Target as Action)();
    }

    /// <summary>
    /// The callback runs on a thread-pool thread; callers that touch Unity objects queue work
    /// through UpdateSyncer.
    /// </summary>
    public static void Delay(uint msDelay, System.Action callback) {
        Task.Delay((int)msDelay).ContinueWith(t => callback());
    }

    /// <summary>
    /// Always returns the task-based interval.
    /// </summary>
    public static Utils.IInterval Interval(uint msDelay, System.Action callback) {
        return new CSInterval(msDelay, callback);
    }

    // responseCallback(string url, uint status, string contentType, byte[] data)
    public static void Fetch(
        string url, System.Action<string, uint, string, byte[]> responseCallback,
        System.Action<string> errorCallback
    ) {
        HttpClient httpClient = new HttpClient();
        HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Get, url);
        httpClient.SendAsync(msg).ContinueWith(async (t) => {
            if (t.IsFaulted) {
                errorCallback(url);
                httpClient.Dispose();
                msg.Dispose();
            } else {
                string contentType = t.Result.Content.Headers.ContentType?.ToString() ?? "";
                byte[] responseArray = await t.Result.Content.ReadAsByteArrayAsync();
                UpdateSyncer.AddSingleUpdate(() => {
                    responseCallback(url, (uint)t.Result.StatusCode, contentType, responseArray);
                    httpClient.Dispose();
                    msg.Dispose();
                });
            }
        });
    }

    public static void SaveFile(string url, string filename, System.Action callback) {
        Utils.Fetch(url, (string _, uint status, string contentType, byte[] data) => {
            // An error status, as in ImageStim, is a failure: nothing is written or called back.
            if (status > 250) {
                UnityEngine.Debug.Log("Fetch error");
                return;
            }
            // Runs inside the main-thread response callback, so the write and the callback happen
            // on that thread.
            File.WriteAllBytes(filename, data);
            callback();
        }, (string _) => { UnityEngine.Debug.Log("Fetch error"); });
    }

    // returns string of JSON containing server stuff or null
    public static string LoadConfig() {
        // Returns null when the file is missing; read errors are not caught here.
        if (!File.Exists(WS_CONFIG_FILE)) {
            return null;
        }
        return File.ReadAllText(WS_CONFIG_FILE, Encoding.UTF8);
    }

    public static void SaveConfig(string config) {
        File.WriteAllText(WS_CONFIG_FILE, config, Encoding.UTF8);
    }

    public static class Browser {
        public static void browserSetTimeout(uint msDelay, IntPtr callbackParam, Action<IntPtr> callback) { }

        public static uint browserSetInterval(uint msDelay, IntPtr callbackParam, Action<IntPtr> callback) {
            return 0;
        }

        public static void browserClearInterval(uint id) { }

        public static string localStorageGetItem(string itemName) {
            return null;
        }

        public static void localStorageSetItem(string itemName, string value) { }

        public static void browserFetch(string url, IntPtr callbackParam,
            Action<IntPtr, uint, IntPtr, IntPtr, int> responseCallback, Action<IntPtr> errorCallback) { }

        public static string getWSUrl() {
            return null;
        }

        public static uint wsCreate(string addr, IntPtr callbackParam, Action<IntPtr, IntPtr, int> recvCallback,
            Action<IntPtr> connectedCallback, Action<IntPtr> closeCallback) {
            return 0;
        }

        public static void wsSend(uint wsId, byte[] msgPtr, int size) { }

        public static void wsClose(uint wsId) { }
    }

    public interface IInterval {
        void Cancel();
    }

    // https://stackoverflow.com/a/11191070/11150964
    private class CSInterval : IInterval {
        private bool running = true;

        public CSInterval(uint msDelay, System.Action callback) {
            Task.Run(async () => {
                await Task.Delay((int)msDelay);
                while (running) {  // Task se dung chu khong Cancel duoc
                    callback();
                    await Task.Delay((int)msDelay);
                }
            });
        }

        // https://stackoverflow.com/a/15501672/11150964
        public void Cancel() {
            this.running = false;
        }
    }

    /// <summary>
    /// The action stays pinned through a GCHandle for the whole interval, because the no-free
    /// callback is invoked repeatedly; Cancel clears the interval and then frees the handle.
    /// </summary>
    private class BrowserInterval : IInterval {
        private uint id;
        private GCHandle callbackParamHandle;

        public BrowserInterval(uint msDelay, System.Action callback) {
            callbackParamHandle = GCHandle.Alloc(callback);
            id = Utils.Browser.browserSetInterval(msDelay, GCHandle.ToIntPtr(callbackParamHandle), Utils.CallActionCallbackNoFree);
        }

        public void Cancel() {
            Utils.Browser.browserClearInterval(this.id);
            callbackParamHandle.Free();
        }
    }

    // https://hub.packtpub.com/making-asynchronous-http-requests-c-8-tutorial/
    private class BrowserFetch {
        private delegate void ResponseCallbackType(IntPtr obj, uint status, IntPtr contentType, IntPtr msgPtr, int size);
        private string url;
        private System.Action<string, uint, string, byte[]> responseCallback;
        private System.Action<string> errorCallback;

        public BrowserFetch(string url, System.Action<string, uint, string, byte[]> responseCallback,
            System.Action<string> errorCallback) {
            this.url = url;
            this.responseCallback = responseCallback;
            this.errorCallback = errorCallback;
            // The handle on this keeps the fetch object reachable until the response or error
            // callback frees it.
            Utils.Browser.browserFetch(url, GCHandle.ToIntPtr(GCHandle.Alloc(this)), CallResponseActionCallback, CallErrorActionCallback);
        }

        [AOT.MonoPInvokeCallback(typeof(Utils.BrowserFetch.ResponseCallbackType))]
        private static void CallResponseActionCallback(IntPtr obj, uint status, IntPtr contentTypePtr, IntPtr msgPtr,
            int size) {
            // The content type arrives as a UTF-8 string pointer and the body as a pointer plus
            // length, both copied into managed objects.
            string contentType = Marshal.PtrToStringUTF8(contentTypePtr);
            byte[] msg = new byte[size];
            Marshal.Copy(msgPtr, msg, 0, size);
            BrowserFetch fetchObj = GCHandle.FromIntPtr(obj).Target as BrowserFetch;
            fetchObj.responseCallback(fetchObj.url, status, contentType, msg);
            GCHandle.FromIntPtr(obj).Free();
        }

        [AOT.MonoPInvokeCallback(typeof(Utils.BasicCallbackType))]
        private static void CallErrorActionCallback(IntPtr obj) {
            BrowserFetch fetchObj = GCHandle.FromIntPtr(obj).Target as BrowserFetch;
            fetchObj.errorCallback(fetchObj.url);
            GCHandle.FromIntPtr(obj).Free();
        }
    }
}
