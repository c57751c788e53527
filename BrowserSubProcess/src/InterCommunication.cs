/*
 * Bridges this browser subprocess and a companion process over XDMessaging channels. Incoming JSON
 * messages become tab, window, proxy and settings changes, and browser state is sent back.
 * Incoming datagrams are deserialized in Listener_MessageReceived, queued in ehoList and signalled
 * through messageThreadEvent; a single background thread started by Init dequeues them one at a
 * time and dispatches on the event type. Work that touches the form is marshalled with
 * Program.mainForm.Invoke, and tab bookkeeping is serialized by the static concurrentLock. Init
 * must run once with a non-blank channel before anything is received or sent, and Dispose or a
 * CloseBrowser message stops both directions.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PWResources;
using PWResources.CommunicationHandling;
using PWResources.Downloads;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using XDMessaging;

namespace BrowserSubProcess {

    class InterCommunication {
        /// <summary>
        /// ChannelWPF is the target of every send helper in this class; the channel listened on is
        /// instead the one passed to Init.
        /// </summary>
        public static readonly string ChannelWPF = "1c1010ff62db8a3fda4c75beef11f654f85a38267f650ef3449c1516d1a6659d";
        public static readonly string ChannelFORMS = "531d86cb3eec24c5a03b604e289069d48ce9ba93f63f19f805480bc1a5d63d9a";
        /// <summary>
        /// Created by the static initializer, so the constructor and its broadcaster setup run the
        /// first time the class is used; getInstance always hands out this one object.
        /// </summary>
        static InterCommunication instance = new InterCommunication();
        public static InterCommunication getInstance() {
            return instance;
        }
        /// <summary>
        /// Used by every send; Dispose sets it to null, after which sends are held back by the
        /// running flag.
        /// </summary>
        private IXDBroadcaster broadcaster;
        XDMessagingClient client;
        /// <summary>
        /// Created and registered in Init; usedchannel also filters which incoming datagrams are
        /// accepted.
        /// </summary>
        IXDListener listener;
        string usedchannel;
        /// <summary>
        /// Set only by Init and never cleared; it makes a second Init return early and gates
        /// Dispose and every send.
        /// </summary>
        public bool initialized = false;
        /// <summary>
        /// When false, incoming datagrams are ignored, since only the JSON path queues messages.
        /// </summary>
        public bool JSON = true;
        Thread messageThread;
        /// <summary>
        /// Static events raised with null sender and args. bringToFront and bringToBack are raised
        /// on the UI thread, enableTopMost and disableTopMost through Invoke, and close from the
        /// handler thread.
        /// </summary>
        public static event EventHandler<object> bringToFront;
        public static event EventHandler<object> bringToBack;
        public static event EventHandler<object> enableTopMost;
        public static event EventHandler<object> disableTopMost;
        public static event EventHandler<object> close;

        /// <summary>
        /// Cleared by Dispose and by a CloseBrowser message; this ends the handler loop, stops new
        /// messages being queued and turns every send into a no-op.
        /// </summary>
        bool running = true;
        /// <summary>
        /// Filled on the listener's thread and drained by the handler thread; ConcurrentQueue lets
        /// both sides work without extra locking.
        /// </summary>
        ConcurrentQueue<EventHandlingObject> ehoList = new ConcurrentQueue<EventHandlingObject>();
        /// <summary>
        /// Starts signalled, so the handler thread's first wait returns at once; the listener sets
        /// it after each enqueue and the handler resets it after waking.
        /// </summary>
        ManualResetEvent messageThreadEvent = new ManualResetEvent(true);

        /// <summary>
        /// Time of the most recent SendSizeWasChanged or SetCoordinates message.
        /// </summary>
        public DateTime sizeWasChanged = DateTime.Now;


        /// <summary>
        /// Shared by the handler thread, the UI-thread lambdas and the public tab methods; Monitor
        /// locks are re-entrant, so addTab and closeTab can be called while the handler already
        /// holds it.
        /// </summary>
        private static readonly object concurrentLock = new object();
        private static readonly object whitelistcreationlock = new object();
        static readonly object selectinglock = new object();
        /// <summary>
        /// Only the broadcaster is created here; the listener and handler thread wait for Init
        /// because they need the channel name.
        /// </summary>
        private InterCommunication() {
            client = new XDMessagingClient();
            broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
        }

        /// <summary>
        /// Call to release any resources used (similar to IDisposable), possibly best called from the form or applications exit event.
        /// </summary>
        public void Dispose() {
            // Cleared first so that SendMessage calls made during teardown do nothing and the
            // handler loop stops at its next check.
            running = false;
            // Before Init there is no listener or subscription, so only the flag changes.
            if (initialized) {
                broadcaster = null;
                // Stops delivery on the channel before the handler is detached and the listener
                // disposed.
                listener.UnRegisterChannel(usedchannel);
                listener.MessageReceived -= Listener_MessageReceived;
                listener.Dispose();
                // Undoes the three download subscriptions made in Init.
                EventHandler.BrowserDownloadHandler.Alarm -= BrowserDownloadHandler_Alarm;
                EventHandler.BrowserDownloadHandler.DownloadAdded -= BrowserDownloadHandler_DownloadAdded;
                EventHandler.BrowserDownloadHandler.DownloadDeleted -= BrowserDownloadHandler_DownloadDeleted;
                // Signals the wait handle so a handler thread blocked in WaitOne wakes, sees
                // running is false and leaves its loop.
                for (int i = 0; i < 10; i++) {
                    messageThreadEvent.Set();
                }
                // Detaches the browser from the form's panel before the wrappers are disposed,
                // then empties the registry and clears the selection.
                Program.mainForm.removePancelControl();
                BrowserWrapperHandling.disposeWrappers();
                BrowserWrapperHandling.clearBrowsers(true);
                BrowserWrapperHandling.setSelectedBrowser(null);
            }
        }



        /// <summary>
        /// Expects proxyurl, serialid, id and country in keyValues. serialid goes through ToString
        /// and int.Parse, so both a JSON number 42 and the string "42" give 42; id is kept as
        /// whatever object arrived.
        /// </summary>
        public void setProxy(EventHandlingObject obj) {
            /* Set proxy */
            string proxyurl = (string)obj.keyValues["proxyurl"];
            int serialid = int.Parse(obj.keyValues["serialid"].ToString());
            object id = obj.keyValues["id"];
            string country = (string)obj.keyValues["country"];
            Global.currentProxy = new Proxy {
                dnsName = proxyurl,
                serialId = serialid,
                id = id,
                country = country
            };
            // Existing wrappers drop their proxies after Global.currentProxy has been replaced.
            BrowserWrapperHandling.removeProxies();

        }

        /// <summary>
        /// Turns obj.ToString() into bytes with Encoding.Default and reads those bytes back as
        /// UTF-8. ASCII text such as "about:blank" comes back unchanged, because those bytes read
        /// the same in both encodings.
        /// </summary>
        private string castToUTF8String(Object obj) {
            byte[] data = System.Text.Encoding.Default.GetBytes(obj.ToString());
            return System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Proxies are removed from the wrappers before the global setting is cleared.
        /// </summary>
        public void removeProxy() {
            BrowserWrapperHandling.removeProxies();
            Global.currentProxy = null;
        }

        /// <summary>
        /// Body of the background thread started by Init; it handles one queued message per pass
        /// until running turns false.
        /// </summary>
        public void MessageHandlerThread() {
            while (running) {
                // Waits only when the queue is empty, so messages queued while another was being
                // handled are processed without blocking; Reset after waking re-arms the wait for
                // the next empty queue.
                if (ehoList.Count == 0) {
                    messageThreadEvent.WaitOne();
                    messageThreadEvent.Reset();
                }
                // Dispose sets the event after clearing running, so this check lets the thread
                // exit without handling another message.
                if (!running) break;
                EventHandlingObject eho = null;

                if (ehoList.TryDequeue(out eho)) {
                    Console.WriteLine("got message:" + eho.eventType.ToString());
                    switch (eho.eventType) {
                        // Applies the full session setup in order: the whitelist is reset, the
                        // secure container is set up, language and the default whitelist are
                        // loaded, global options are copied, the proxy is set if supplied, and an
                        // about:blank wrapper named dummywrapper is registered. Every key read
                        // with a direct cast must be present with the matching JSON type.
                        case EventHandlingObject.EventType.SetWhiteList: {
                                WhitelistGlobal.ResetWhiteList();
                                SecureHandling.SecureContainer.setUserAndMasterPassword((string)eho.keyValues["masterpassword"], (string)eho.keyValues["userpassword"]);
                                // Proxy credentials change only when both are non-null; otherwise
                                // the earlier values stay.
                                if ((string)eho.keyValues["proxyUsername"] != null && (string)eho.keyValues["proxyPassword"] != null) {
                                    Global.proxyUsername = (string)eho.keyValues["proxyUsername"];
                                    Global.proxyPassword = (string)eho.keyValues["proxyPassword"];
                                }
                                SecureHandling.SecureContainer.set_up((string)eho.keyValues["username"], (string)eho.keyValues["userpassword"]);
                                LanguageHelper.language = (string)eho.keyValues["language"];
                                // Any language other than cs, in any casing, loads the de default
                                // whitelist; for example "CS" gives cs and "en" gives de.
                                if (LanguageHelper.language.ToLower().Equals("cs")) {
                                    // Strips a file:\ prefix from the base directory before it is
                                    // used as the whitelist location.
                                    WhitelistGlobal.loadDefault(AppDomain.CurrentDomain.BaseDirectory.Replace("file:\\", ""), "cs");
                                } else {
                                    WhitelistGlobal.loadDefault(AppDomain.CurrentDomain.BaseDirectory.Replace("file:\\", ""), "de");
                                }
                                LanguageHelper.Init();
                                Global.allowUnsecureCertificate = (bool)eho.keyValues["allowUnsecureCertificate"];
                                Global.defaultSearchEngineUrl = (string)eho.keyValues["defaultSearchEngineUrl"];
                                Global.useSearchEngineOn404 = (bool)eho.keyValues["useSearchEngineOn404"];
                                Global.createNewTabOnLinkOpen = (bool)eho.keyValues["createNewTabOnLinkOpen"];
                                Global.ranomizeUserAgent = (bool)eho.keyValues["randomizeUserAgent"];
                                Global.defaultDownloadLocation = (string)eho.keyValues["defaultDownloadLocation"];
                                Global.defaultUrl = (string)eho.keyValues["defaultUrl"];
                                Global.alwaysAskForDownloadLocation = (bool)eho.keyValues["alwaysAskForDownloadLocation"];
                                Global.blockPopUps = (bool)eho.keyValues["blockPopUps"];
                                Global.useConnectionTimeout = (bool)eho.keyValues["useconnectiontimeout"];
                                Global.enableFlash = (bool)eho.keyValues["enableflash"];
                                Global.isChipVersion = (bool)eho.keyValues["ischip"];
                                if (eho.keyValues.ContainsKey("proxyurl")) {
                                    setProxy(eho);
                                }
                                WebBrowserWrapper wrapperBrowser = new WebBrowserWrapper("about:blank", WebBrowserWrapper.BrowserType.web, "dummywrapper", null);
                                BrowserWrapperHandling.addBrowser("dummywrapper", wrapperBrowser, true);
                            }
                            break;
                        case EventHandlingObject.EventType.SendSizeWasChanged: {
                                sizeWasChanged = DateTime.Now;
                            }
                            break;
                        case EventHandlingObject.EventType.SetBankingMode: {
                                Global.bankingmode = (bool)eho.keyValues["bankingmode"];
                            }
                            break;
                        case EventHandlingObject.EventType.ResetWhiteList: {
                                WhitelistGlobal.ResetWhiteList();
                            }
                            break;
                        case EventHandlingObject.EventType.BrowserWhiteListChanged: {
                                // The whitelist arrives as a JSON array, and each element is
                                // expected to be a JValue holding a string.
                                IEnumerable collection = eho.keyValues["whitelist"] as IEnumerable;
                                if (collection != null) {
                                    // Counts first so the array can be sized exactly; a
                                    // three-element whitelist gives a string[3] that the second
                                    // pass fills.
                                    int count = 0;
                                    foreach (var item in collection) {
                                        ++count;
                                    }
                                    string[] values = new string[count];
                                    count = 0;
                                    foreach (var item in collection) {
                                        values[count] = (string)(item as JValue).Value;
                                        ++count;
                                    }
                                    foreach (string url in values) {
                                        string domain = GeneralHelper.GetDomain(url);
                                        // URLs for which GeneralHelper.GetDomain yields a blank
                                        // domain are skipped.
                                        if (!string.IsNullOrWhiteSpace(domain)) {
                                            WhitelistGlobal.Addentrytowhitelist(new WhiteListEntry {
                                                domain = domain,
                                                url = url
                                            });
                                        }
                                    }
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.SetCoordinates: {
                                // The whole update runs on the UI thread, which then takes
                                // concurrentLock; the handler thread waits in Invoke until it
                                // finishes.
                                Program.mainForm.Invoke(new Action(() => {
                                    lock (concurrentLock) {
                                        sizeWasChanged = DateTime.Now;
                                        int x = int.Parse(eho.keyValues["x"].ToString());
                                        int y = int.Parse(eho.keyValues["y"].ToString());
                                        int width = int.Parse(eho.keyValues["w"].ToString());
                                        int height = int.Parse(eho.keyValues["h"].ToString());
                                        bool coordinateChanged = false;
                                        // A negative x or y leaves the position alone; for example
                                        // x=-1, y=20 can only change the size, and only if it
                                        // differs.
                                        if (x > -1 && y > -1) {
                                            Program.mainForm.Top = y;
                                            Program.mainForm.Left = x;
                                            coordinateChanged = true;
                                        }

                                        // Resizes the form and its panel only on an actual change.
                                        if (Program.mainForm.Size.Width != width || Program.mainForm.Size.Height != height) {
                                            Program.mainForm.Size = new System.Drawing.Size(width, height);
                                            Program.mainForm.setPanelSize();
                                            coordinateChanged = true;
                                        }
                                        // Raises the window only when position or size actually
                                        // moved, so repeated identical sizes with negative
                                        // coordinates cause no raise.
                                        if (coordinateChanged) {
                                            bringtToFront();
                                        }
                                    }
                                }));
                            }
                            break;

                        // Visibility is set on the UI thread; only the visible case also raises
                        // bringToFront.
                        case EventHandlingObject.EventType.SendVisibilityChanged: {
                                lock (concurrentLock) {
                                    if ((bool)eho.keyValues["visibility"]) {
                                        Program.mainForm.Invoke(new Action(() => {
                                            Program.mainForm.Visible = true;
                                        }));
                                        bringtToFront();
                                    } else {
                                        Program.mainForm.Invoke(new Action(() => {
                                            Program.mainForm.Visible = false;
                                        }));
                                    }
                                }
                            }
                            break;
                        // Uses the tab id chosen by the sender; a type of "quota" makes a quota
                        // browser and any other value a web browser.
                        case EventHandlingObject.EventType.AddTab: {
                                lock (concurrentLock) {
                                    WebBrowserWrapper.BrowserType type = WebBrowserWrapper.BrowserType.web;
                                    if (eho.keyValues["type"].Equals("quota")) {
                                        type = WebBrowserWrapper.BrowserType.quota;
                                    }
                                    string url = castToUTF8String(eho.keyValues["url"]);
                                    addTab(url, type, eho.keyValues["tabid"].ToString(), (bool)eho.keyValues["select"]);

                                }
                            }
                            break;
                        // setTab ignores ids that are not registered.
                        case EventHandlingObject.EventType.SelectTab: {
                                lock (concurrentLock) {
                                    string id = eho.keyValues["tabid"].ToString();
                                    setTab(id);
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.BringToFront: {
                                lock (concurrentLock) {
                                    bringtToFront();
                                }
                            }
                            break;
                        // Prints only when a tab is selected.
                        case EventHandlingObject.EventType.PrintCurrentPage: {
                                lock (concurrentLock) {
                                    WebBrowserWrapper wrapper = BrowserWrapperHandling.getSelectedBrowser();
                                    if (wrapper != null) {
                                        wrapper.getBrowser().Print();
                                    }
                                }
                            }
                            break;
                        // A missing selection or browser surfaces as an exception that is logged,
                        // as in the forward, stop and reload cases below.
                        case EventHandlingObject.EventType.BackPress: {
                                lock (concurrentLock) {
                                    try {
                                        BrowserWrapperHandling.getSelectedBrowser().getBrowser().GetBrowser().GoBack();
                                    } catch (Exception ex) {
                                        AbLog.Log.Error("Error on back browser:", ex);
                                    }
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.ForwardPress: {
                                lock (concurrentLock) {
                                    try {
                                        BrowserWrapperHandling.getSelectedBrowser().getBrowser().GetBrowser().GoForward();
                                    } catch (Exception ex) {
                                        AbLog.Log.Error("Error on forward browser:", ex);
                                    }
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.StopPress: {
                                lock (concurrentLock) {
                                    try {
                                        BrowserWrapperHandling.getSelectedBrowser().getBrowser().GetBrowser().StopLoad();
                                    } catch (Exception ex) {
                                        AbLog.Log.Error("Error on stop browser:", ex);
                                    }
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.RefreshPress: {
                                lock (concurrentLock) {
                                    try {
                                        // Reload(false) reloads without ignoring the cache.
                                        BrowserWrapperHandling.getSelectedBrowser().getBrowser().GetBrowser().Reload(false);
                                    } catch (Exception ex) {
                                        AbLog.Log.Error("Error on reload browser:", ex);
                                    }

                                }
                            }
                            break;
                        // Does nothing when no tab is selected.
                        case EventHandlingObject.EventType.LoadNewUrlFromWPF: {
                                lock (concurrentLock) {
                                    if (BrowserWrapperHandling.getSelectedBrowser() != null) {
                                        string url = castToUTF8String(eho.keyValues["url"]);
                                        // An empty URL reloads the tab's last used URL when it has
                                        // one; for example url "" with lastUsedUrl "about:blank"
                                        // loads "about:blank".
                                        if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(BrowserWrapperHandling.getSelectedBrowser().lastUsedUrl)) {
                                            url = BrowserWrapperHandling.getSelectedBrowser().lastUsedUrl;
                                        }
                                        // Records the URL entered in the companion process before
                                        // the load starts.
                                        Global.currentEnteredUrl = url;
                                        BrowserWrapperHandling.getSelectedBrowser().Load(url);
                                    }
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.SetSecureDownload: {
                                lock (concurrentLock) {
                                    // The entry's text form is parsed again as JSON into a
                                    // SecureDownload.
                                    SecureDownload sd = JsonConvert.DeserializeObject<SecureDownload>(eho.keyValues["secureDownload"].ToString());
                                    Global.secureDownloads.setDownload(sd);
                                }
                            }
                            break;
                        // Stops the loop and drops any queued messages, hides the form, raises
                        // close and then tears down through Dispose; the loop exits at its next
                        // running check.
                        case EventHandlingObject.EventType.CloseBrowser: {
                                lock (concurrentLock) {
                                    running = false;
                                    EventHandlingObject dummy = null;
                                    while (!ehoList.IsEmpty) {
                                        ehoList.TryDequeue(out dummy);
                                    }
                                }
                                Program.mainForm.Invoke(new Action(() => {
                                    Program.mainForm.Visible = false;
                                }));
                                if (close != null) {
                                    close(null, null);
                                }

                                Dispose();
                            }
                            break;
                        // Closes by the id from the message without notifying the companion
                        // process, unlike sendCloseTabToWPFandCloseTab.
                        case EventHandlingObject.EventType.CloseTab: {
                                lock (concurrentLock) {
                                    string id = eho.keyValues["tabid"].ToString();
                                    eho.keyValues["selectinstead"].ToString();
                                    closeTab(id);
                                }
                            }
                            break;
                        // Only applies a proxy, and only when proxyurl is present.
                        case EventHandlingObject.EventType.StartIntern: {
                                if (eho.keyValues.ContainsKey("proxyurl")) {
                                    setProxy(eho);
                                }
                            }
                            break;
                        case EventHandlingObject.EventType.RemoveProxy: {
                                removeProxy();
                            }
                            break;

                        // Reads the form's handle on the UI thread and replies on ChannelWPF with
                        // it as a decimal 64-bit string; if reading it throws, no reply is sent.
                        case EventHandlingObject.EventType.SendHandle: {
                                Program.mainForm.Invoke(new Action(() => {
                                    string handle = null;
                                    try {
                                        handle = CefMainFrm.thisHandle.ToInt64().ToString();
                                    } catch (Exception) {
                                    }
                                    if (handle != null) {
                                        SendMessage(ChannelWPF, EventHandlingObject.EventType.SendHandle, "handle", handle);
                                    }
                                }));
                            }
                            break;
                        // Raises the static event on the UI thread; nothing happens without
                        // subscribers, and the same holds for DisableTopMost.
                        case EventHandlingObject.EventType.EnableTopMost: {
                                Program.mainForm.Invoke(new Action(() => {
                                    if (InterCommunication.enableTopMost != null) {
                                        InterCommunication.enableTopMost.Invoke(null, null);
                                    }
                                }));
                            }
                            break;
                        case EventHandlingObject.EventType.DisableTopMost: {
                                Program.mainForm.Invoke(new Action(() => {
                                    if (InterCommunication.disableTopMost != null) {
                                        InterCommunication.disableTopMost.Invoke(null, null);
                                    }
                                }));
                            }
                            break;
                        // Detaches the browser control from the form's panel on the UI thread.
                        case EventHandlingObject.EventType.ResetSelfPanelControl: {
                                Program.mainForm.Invoke(new Action(() => {
                                    Program.mainForm.removePancelControl();
                                }));
                            }
                            break;
                        // Like AddTab, but the id is generated here and the new tab is announced
                        // back through sendAddTab.
                        case EventHandlingObject.EventType.AddTabWPF: {
                                lock (concurrentLock) {
                                    WebBrowserWrapper.BrowserType type = WebBrowserWrapper.BrowserType.web;
                                    if (eho.keyValues["type"].Equals("quota")) {
                                        type = WebBrowserWrapper.BrowserType.quota;
                                    }
                                    string url = castToUTF8String(eho.keyValues["url"]);
                                    createTabAndSendItToWPF(url, type, (bool)eho.keyValues["select"], null);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Call once with a non-blank channel: blank channels and later calls return without
        /// effect. Sets up the listener on that channel, subscribes to download notifications and
        /// starts the handler thread.
        /// </summary>
        public void Init(string channel, bool useJSON = true) {
            if (string.IsNullOrWhiteSpace(channel)) return;
            if (initialized) return;

            JSON = useJSON;
            initialized = true;
            usedchannel = channel;

            listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
            listener.RegisterChannel(usedchannel);
            if (listener != null) {
                listener.MessageReceived += Listener_MessageReceived;
            }
            EventHandler.BrowserDownloadHandler.Alarm += BrowserDownloadHandler_Alarm;
            EventHandler.BrowserDownloadHandler.DownloadAdded += BrowserDownloadHandler_DownloadAdded;
            EventHandler.BrowserDownloadHandler.DownloadDeleted += BrowserDownloadHandler_DownloadDeleted;
            messageThread = new Thread(MessageHandlerThread);
            messageThread.Name = "Intercommunication MessageHandler";
            // A background thread does not keep the process alive when the application exits.
            messageThread.IsBackground = true;
            messageThread.Start();
        }


        /// <summary>
        /// The three download handlers cast the event argument to SecureDownload and forward it on
        /// ChannelWPF with the matching event type.
        /// </summary>
        private void BrowserDownloadHandler_DownloadDeleted(object sender, object e) {
            SecureDownload sd = (SecureDownload)e;
            sendDownloadStates(sd, EventHandlingObject.EventType.SendDownload_DownloadDeleted);
        }

        private void BrowserDownloadHandler_DownloadAdded(object sender, object e) {
            SecureDownload sd = (SecureDownload)e;
            sendDownloadStates(sd, EventHandlingObject.EventType.SendDownload_DownloadAdded);
        }

        private void BrowserDownloadHandler_Alarm(object sender, object e) {
            SecureDownload sd = (SecureDownload)e;
            sendDownloadStates(sd, EventHandlingObject.EventType.SendDownload_Alarm);
        }

        /// <summary>
        /// Creates a tab under a fresh id made from a new GUID through Helper.Sha512 and
        /// Helper.GetBase64, reports it to the companion process and returns the browser that
        /// addTab produced.
        /// </summary>
        public ChromiumWebBrowser createTabAndSendItToWPF(string url, WebBrowserWrapper.BrowserType type, bool selected, ChromiumWebBrowser browserToUse = null) {
            string id = Helper.GetBase64(Helper.Sha512(Guid.NewGuid().ToString()));
            ChromiumWebBrowser wb = addTab(url, type, id, selected, browserToUse);
            sendAddTab(id, url, selected, type);

            return wb;
        }

        /// <summary>
        /// Registers a new wrapper under tabId and, when selected, makes it the form's panel
        /// control and the selected browser. If tabId is already registered nothing changes and
        /// null is returned; otherwise the new wrapper's browser is returned.
        /// </summary>
        public ChromiumWebBrowser addTab(string url, WebBrowserWrapper.BrowserType type, string tabId, bool selected, ChromiumWebBrowser newinstance = null) {
            lock (concurrentLock) {
                WebBrowserWrapper wrapper = null;
                if (!BrowserWrapperHandling.browserContains(tabId)) {
                    // The old panel control is removed before the new wrapper is created, and the
                    // window is raised both before and after the switch.
                    if (selected) {
                        Program.mainForm.removePancelControl();
                        bringtToFront();
                    }
                    wrapper = new WebBrowserWrapper(url, type, tabId, newinstance);
                    BrowserWrapperHandling.addBrowser(tabId, wrapper, false);
                    if (selected) {
                        Program.mainForm.setPanelControl(wrapper.getBrowser());
                        BrowserWrapperHandling.setSelectedBrowser(wrapper);
                        bringtToFront();
                    }
                }
                return wrapper != null ? wrapper.getBrowser() : null;
            }
        }

        /// <summary>
        /// Notifies the companion process under the key "tabId" before closing the tab locally;
        /// both steps are skipped before Init or after shutdown.
        /// </summary>
        public void sendCloseTabToWPFandCloseTab(string tabId) {
            if (initialized && running) {
                lock (concurrentLock) {
                    EventHandlingObject evho = new EventHandlingObject(EventHandlingObject.EventType.CloseTab);
                    evho.keyValues.Add("tabId", tabId);
                    SendMessage(ChannelWPF, evho);
                    closeTab(tabId);
                }
            }
        }

        /// <summary>
        /// The wrapper leaves the registry at once under the lock, while its disposal runs on the
        /// UI thread; an unknown id does nothing.
        /// </summary>
        public void closeTab(string tabId) {
            lock (concurrentLock) {
                WebBrowserWrapper wrapper = BrowserWrapperHandling.getBrowser(tabId);
                if (wrapper != null) {
                    BrowserWrapperHandling.removeBrowser(tabId);
                    Program.mainForm.Invoke(new Action(() => {
                        wrapper.Dispose();
                    }));
                }
            }
        }

        /// <summary>
        /// Closes the selected tab, if there is one.
        /// </summary>
        public void closeCurrentTab() {
            WebBrowserWrapper wrapper = BrowserWrapperHandling.getSelectedBrowser();
            if (wrapper != null) {
                closeTab(wrapper.id);
            }

        }

        /// <summary>
        /// Raises bringToFront on the UI thread, using Invoke when called from another thread;
        /// bringtToBack below does the same for bringToBack.
        /// </summary>
        public void bringtToFront() {
            if (Program.mainForm.InvokeRequired) {
                Program.mainForm.Invoke(new Action(() => {
                    if (bringToFront != null) {
                        bringToFront(null, null);
                    }
                }));
            } else {
                if (bringToFront != null) {
                    bringToFront(null, null);
                }
            }
        }

        public void bringtToBack() {
            if (Program.mainForm.InvokeRequired) {
                Program.mainForm.Invoke(new Action(() => {
                    if (bringToBack != null) {
                        bringToBack(null, null);
                    }
                }));
            } else {
                if (bringToBack != null) {
                    bringToBack(null, null);
                }
            }
        }

        /// <summary>
        /// Switches the panel to the tab's browser, shows the form, marks the tab selected and
        /// raises the window. A null or unknown id, or a disposed browser, leaves everything as it
        /// is.
        /// </summary>
        public void setTab(string id) {
            lock (concurrentLock) {
                WebBrowserWrapper wrapper = BrowserWrapperHandling.getBrowser(id);
                if (id != null && wrapper != null) {
                    ChromiumWebBrowser wb = wrapper.getBrowser();
                    if (wb != null && !wb.IsDisposed) {
                        try {
                            Program.mainForm.setPanelControl(wb);
                            if (Program.mainForm.InvokeRequired) {
                                Program.mainForm.Invoke(new Action(() => {
                                    Program.mainForm.Visible = true;
                                }));
                            } else {
                                Program.mainForm.Visible = true;
                            }
                            BrowserWrapperHandling.setSelectedBrowser(wrapper);
                            bringtToFront();
                        } catch (Exception) {
                            // Just in case something is still loading
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the listener's thread and accepts only datagrams on the channel given to Init,
        /// and only in JSON mode. Blank messages are dropped and nothing is queued after shutdown;
        /// each accepted message is queued and the event set to wake the handler.
        /// </summary>
        private void Listener_MessageReceived(object sender, XDMessageEventArgs e) {
            if (e.DataGram.Channel == usedchannel) {
                if (JSON) {
                    string msg = e.DataGram.Message;
                    if (string.IsNullOrWhiteSpace(msg)) return;
                    EventHandlingObject eho = JsonConvert.DeserializeObject<EventHandlingObject>(msg);
                    if (eho != null && running) {
                        ehoList.Enqueue(eho);
                        messageThreadEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Every send below ends here or in an overload with the same initialized and running
        /// check; the object is serialized with Json.NET and broadcast to the channel.
        /// </summary>
        public void SendMessage(string channel, EventHandlingObject eho) {
            if (initialized && running) {
                string msg = JsonConvert.SerializeObject(eho);
                broadcaster.SendToChannel(channel, msg);
            }
        }

        /// <summary>
        /// Builds a message with a single string entry, as the SendHandle reply does with the key
        /// "handle".
        /// </summary>
        public void SendMessage(string channel, EventHandlingObject.EventType type, string key, string value) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(type);
                eho.keyValues.Add(key, value);
                SendMessage(channel, eho);
            }
        }

        /// <summary>
        /// Sends a message that carries only its event type.
        /// </summary>
        public void SendTypeMessage(string channel, EventHandlingObject.EventType type) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(type);
                string msg = JsonConvert.SerializeObject(eho);
                broadcaster.SendToChannel(channel, msg);
            }
        }

        private void SendMessage(string channel, string message) {
            if (initialized && running) {
                broadcaster.SendToChannel(channel, message);
            }
        }

        /// <summary>
        /// Domain, URL, title and the malware flag are sent unencoded.
        /// </summary>
        public void sendWhiteListAndFavorite(string domain, string url, string title, bool isPossibleMalware) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.AddFavoriteAndWhitelist);
                eho.keyValues.Add("domain", domain);
                eho.keyValues.Add("url", url);
                eho.keyValues.Add("title", title);
                eho.keyValues.Add("possibleMalware", isPossibleMalware);
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// Address and id go through getEncodedString; time is sent as given.
        /// </summary>
        public void sendAddressUrlChanged(string address, string id, int sleeptime) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SendAddressChanged);
                eho.keyValues.Add("address", getEncodedString(address));
                eho.keyValues.Add("time", sleeptime);
                eho.keyValues.Add("id", getEncodedString(id));
                SendMessage(ChannelWPF, eho);
            }
        }

        public void sendLoadingState(bool loadingState, string id) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SendLoadingState);
                eho.keyValues.Add("loadingState", loadingState);
                eho.keyValues.Add("id", getEncodedString(id));
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// Hands the UTF-8 bytes of str to Helper.GetBase64; a null str makes Encoding.GetBytes
        /// throw.
        /// </summary>
        private string getEncodedString(string str) {
            return Helper.GetBase64(System.Text.Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Title and id are encoded; time is sent as given.
        /// </summary>
        public void sendTabTextChanged(string title, string id, int sleeptime) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SendTabTextChanged);
                eho.keyValues.Add("title", getEncodedString(title));
                eho.keyValues.Add("time", sleeptime);
                eho.keyValues.Add("id", getEncodedString(id));
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// Both strings are encoded before sending.
        /// </summary>
        public void sendMessageBox(string titleTag, string textTag) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SendMessageBox);
                eho.keyValues.Add("titletag", getEncodedString(titleTag));
                eho.keyValues.Add("texttag", getEncodedString(textTag));
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// The SecureDownload object is added as it is and serialized along with the message.
        /// </summary>
        public void sendDownloadStates(SecureDownload sd, EventHandlingObject.EventType type) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(type);
                eho.keyValues.Add("secureDownload", sd);
                SendMessage(ChannelWPF, eho);
            }
        }

        public void sendSetFullScreen(bool fullscreen) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SendSetFullScreen);
                eho.keyValues.Add("fullscreen", fullscreen);
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// Id and URL are encoded, the type goes as its enum name (for example "quota"), and select
        /// goes as a bool.
        /// </summary>
        public void sendAddTab(string id, string linkUrl, bool select, WebBrowserWrapper.BrowserType type) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.AddTab);
                eho.keyValues.Add("id", getEncodedString(id));
                eho.keyValues.Add("url", getEncodedString(linkUrl));
                eho.keyValues.Add("type", type.ToString());
                eho.keyValues.Add("select", select);
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// Carries only width and height, with no position.
        /// </summary>
        public void sendSetCoordinates(float width, float height) {
            if (initialized && running) {
                EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.SetCoordinates);
                eho.keyValues.Add("w", width);
                eho.keyValues.Add("h", height);
                SendMessage(ChannelWPF, eho);
            }
        }

        /// <summary>
        /// This and sendBringToBack rely on the SendMessage overload for the initialized and
        /// running check.
        /// </summary>
        public void sendBringToFront() {
            EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.BringToFront);
            SendMessage(ChannelWPF, eho);
        }

        public void sendBringToBack() {
            EventHandlingObject eho = new EventHandlingObject(EventHandlingObject.EventType.BringToBack);
            SendMessage(ChannelWPF, eho);
        }

    }
}
