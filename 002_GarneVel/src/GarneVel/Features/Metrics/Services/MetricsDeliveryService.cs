/*
 * Queues metric event strings and delivers them by HTTP POST to a changeable endpoint. When a
 * direct send is skipped or fails, the data is kept in one of two repositories. SendAsync tries an
 * immediate post on a thread-pool task; if that does not succeed, it stores the data in the forced
 * or normal repository and sets an AutoResetEvent. Init must run once: it loads the saved opt-in
 * flag and starts a BackgroundWorker loop. That loop waits on the event, which a network-available
 * change also sets, then drains the forced repository followed by the normal one. Items that keep
 * failing carry a retry count inside their JSON until MaxRetryCount is exceeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Features.Network;
using GarneVel.Features.Storage;
using GarneVel.Utilities;
using GarneVel.Features.Metrics.Utilities;
using GarneVel.Features.Metrics.Helper;
using Windows.Data.Json;
using Features.Metrics.Models;

namespace GarneVel.Features.Metrics.Services
{
    public class MetricsDeliveryService
    {
        /// <summary>
        /// The constructor is private, so this is how callers reach the service. It is wired to the
        /// shared network monitor, a new WebRequestAgent and the two repository containers.
        /// </summary>
        public static readonly MetricsDeliveryService Instance = new MetricsDeliveryService(NetworkMonitorService.Instance, new WebRequestAgent(), MetricsRepository.MetricEventContainer, MetricsRepository.ForcedMetricEventContainer);
        private readonly IWebRequestAgent _webRequestAgent;
        private readonly IMetricsRepository _metricRepository;
        private readonly IMetricsRepository _forcedMetricRepository;
        private readonly INetworkMonitorService _networkMonitorService;
        /// <summary>
        /// Auto-reset means each Set releases one WaitOne in the loop and then clears itself.
        /// Several Sets before the loop wakes collapse into one pass, which drains until a
        /// repository is empty or a send fails.
        /// </summary>
        private readonly AutoResetEvent _metricsSignal = new AutoResetEvent(false);
        /// <summary>
        /// Guards Init so a second call neither starts another loop nor subscribes to
        /// NetworkChanged again.
        /// </summary>
        private bool _isInit;
        /// <summary>
        /// Normal-repository delivery stops while this is false; forced delivery ignores it.
        /// </summary>
        private bool _metricsEnabled;
        /// <summary>
        /// Delay time, unit is millisecond.
        /// The minimum is 3000 millisecond, the default value is 30000 millisecond.
        /// </summary>
        private int _sleepInterval = 30000;
        /// <summary>
        /// Replaced by SetEndPoint; every post in SendEventAsync reads the current value.
        /// </summary>
        private Uri _endPointUri = new Uri("https://telemetry.example/PCJson");
        private BackgroundWorker _loopWorker;
        /// <summary>
        /// Created only in Init. Sends read its Token, so Init has to run before SendAsync attempts
        /// a direct post.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Generated once when the singleton is created, so it stays the same for the whole process
        /// run.
        /// </summary>
        public string AppSessionId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// UpdateRetryCount removes an event once its incremented count would exceed this. With 50,
        /// a stored count of 50 becomes 51 and the event is dropped.
        /// </summary>
        public int MaxRetryCount { get; set; } = 50;

        private MetricsDeliveryService(INetworkMonitorService networkMonitorService,
            IWebRequestAgent webRequestAgent,
            IMetricsRepository metricsRepository,
            IMetricsRepository enforcedMetricsRepository)
        {
            _networkMonitorService = networkMonitorService;
            _webRequestAgent = webRequestAgent;
            _metricRepository = metricsRepository;
            _forcedMetricRepository = enforcedMetricsRepository;
        }

        /// <summary>
        /// Set by any explicit MetricsEnabled assignment, or at load when the saved value is true.
        /// SendAsync only tries a direct post while it is true.
        /// </summary>
        public bool IsPrivacyOptSet { get; internal set; }

        /// <summary>
        /// Gets or sets sleep interval time.
        /// </summary>
        public int SleepInterval
        {
            get
            {
                return _sleepInterval;
            }

            set
            {
                // Clamps to the 3000 ms minimum: 1000 is stored as 3000, while 45000 is kept.
                _sleepInterval = value < 3000 ? 3000 : value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether metrics is enabled 
        /// </summary>
        public bool MetricsEnabled
        {
            // Read from local, considering the MetricsEnabled may be opt-out
            get
            {
                return _metricsEnabled;
            }

            set
            {
                _metricsEnabled = value;
                // Persists the choice under MetricsFeature/MetricsEnabled so
                // LoadPrivacyOptionFromLocal restores it on the next Init; SettingsAgent only logs
                // a failed write.
                SettingsAgent.SetValue("MetricsFeature", "MetricsEnabled", value);
                // Any explicit set, even to false, counts as a privacy choice; a loaded value
                // counts only when it is true.
                IsPrivacyOptSet = true;
            }
        }

        /// <summary>
        /// init the delivery service. (load setting, start delivery loop)
        /// </summary>
        public void Init()
        {
            // A repeated call returns here, keeping a single loop and a single NetworkChanged
            // subscription.
            if (_isInit)
            {
                return;
            }

            _isInit = true;

            _cancellationTokenSource = new CancellationTokenSource();
            // Loaded before the worker starts, so the first pass already sees the stored opt-in.
            LoadPrivacyOptionFromLocal();
            // Start metric gathering loop.
            _loopWorker = new BackgroundWorker();
            _loopWorker.DoWork += this.LoopWorker_DoWork;
            _loopWorker.WorkerSupportsCancellation = true;
            // The loop blocks on _metricsSignal at once, so nothing is delivered until SendAsync
            // queues data or the network turns available.
            _loopWorker.RunWorkerAsync();
            // register network event
            _networkMonitorService.NetworkChanged += OnNetworkStateChange;
        }

        /// <summary>
        /// Public method to queue an event for transmission.
        /// </summary>
        /// <param name="metricData">LUDP formatted metric data. </param>
        /// <param name="options">metric options, use the options like forcedly while any condition checker needed be done in queue process </param>
        internal void SendAsync(string metricData, string options = "")
        {
            // Null or empty data is dropped without queuing or signaling.
            if (string.IsNullOrEmpty(metricData))
            {
                return;
            }

            // Fire-and-forget: the caller returns at once and the task is not observed.
            Task.Run(async () =>
            {
                // Try to send event directly, then if fail put it in the repository.
                // SendEventAsync has error handling to take self of exceptions.
                if (IsPrivacyOptSet && _networkMonitorService.LastNetworkAvailable)
                {
                    MetricsPostResult metricsPostResult = await SendEventAsync(metricData, _cancellationTokenSource.Token);
                    // IgnoreEvent (status 450 or 451) is treated like success, so the event is
                    // discarded rather than stored.
                    if (metricsPostResult.Success || metricsPostResult.IgnoreEvent)
                    {
                        // remove event and try next
                        return;
                    }
                }

                // Only the exact string "forcedly" selects the forced repository; any other value,
                // including the default empty string, uses the normal one.
                if (options == "forcedly")
                {
                    _forcedMetricRepository.AddItem(metricData);
                }
                else
                {
                    _metricRepository.AddItem(metricData);
                }
                
                LogUtil.Logger.Info($"Active metric delivery signal since new metrics come");
                // Wakes the delivery loop so the item just stored is retried with the others.
                _metricsSignal.Set();
            });
        }

        /// <summary>
        /// Public method to queue event array.
        /// </summary>
        /// <param name="eventArray">LUDP metrics events.</param>
        internal void SendByGroupAsync(Queue<MetricEvent> eventArray)
        {
            // A null or empty queue sends nothing.
            if (eventArray == null || eventArray.Count == 0)
            {
                return;
            }

            List<MetricEvent> group = null;
            // Iterates a ToList copy, so the caller's queue is not dequeued or changed.
            eventArray.ToList().ForEach((metricItem) =>
            {
                if (group == null)
                {
                    group = new List<MetricEvent>();
                }

                group.Add(metricItem);
                // The check runs after adding, so a batch is flushed at six items. For example, 14
                // events go out as merged batches of 6, 6 and 2.
                if (group.Count > 5)
                {
                    this.SendAsync(MetricPacker.CreateMergedMetricsEvent(group.ToArray()));
                    // Cleared only after ToArray has copied the items, so the array handed to the
                    // packer is unaffected.
                    group.Clear();
                }
            });

            // Sends the leftover batch of fewer than six items, if any.
            if (group?.Count > 0)
            {
                this.SendAsync(MetricPacker.CreateMergedMetricsEvent(group.ToArray()));
            }
        }

        /// <summary>
        /// A null or empty URL, or one matching the current endpoint ignoring case, leaves the
        /// endpoint unchanged.
        /// </summary>
        internal void SetEndPoint(string ludpServerUrl)
        {
            if (string.IsNullOrEmpty(ludpServerUrl))
            {
                return;
            }

            if (_endPointUri != null && string.Compare(_endPointUri.ToString(), ludpServerUrl, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            try
            {
                // An invalid URL makes the Uri constructor throw; the catch logs it and keeps the
                // previous endpoint.
                _endPointUri = new Uri(ludpServerUrl);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("LudpTransmitter: LUDP endpoint was set to default address: " + e.Message);
            }
        }

        /// <summary>
        /// Method executed by the event gathering (logging) loop.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">event arg</param>
        private void LoopWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Used for logging in onetrace
            Thread.CurrentThread.Name = "Metrics Delivery Service";

            LogUtil.Logger.Info("Metric delivery task start");
            // Runs for the worker's whole life; only a cancellation request seen after a wake-up
            // ends it.
            while (true)
            {
                // Blocks until SendAsync stores data or OnNetworkStateChange sees "available".
                _metricsSignal.WaitOne();

                // Cancellation is checked only after waking, so a cancel request takes effect on
                // the next signal.
                if (_loopWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Offline, the wake-up is consumed and nothing is sent; a later network-available
                // change sets the signal again.
                if (_networkMonitorService.LastNetworkAvailable)
                {
                    // handle forced metrics repository
                    // even if collection disalbed, we need delivery it since it comes very rareyly
                    try
                    {
                        // Forced items go first and are sent even while MetricsEnabled is false.
                        // GetResult blocks the worker thread until each drain finishes, so this
                        // loop processes the two repositories one after the other.
                        SendMetricByRepository(_forcedMetricRepository, _loopWorker, true).GetAwaiter().GetResult();
                        // handle normal metric repository
                        SendMetricByRepository(_metricRepository, _loopWorker, false).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        // An exception in either drain ends only this pass; the loop returns to
                        // waiting.
                        LogUtil.Logger.Error("Metric delivery pass failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Works from the top item down. It stops on cancellation, on an empty repository, or after
        /// the first failed send. For the normal repository it also stops when metrics are
        /// disabled.
        /// </summary>
        private async Task SendMetricByRepository(IMetricsRepository repository, BackgroundWorker backgroundWorker, bool sendForcedly)
        {
            while (true)
            {
                if (backgroundWorker.CancellationPending)
                {
                    break;
                }

                // Checked before every item, so turning MetricsEnabled off stops normal delivery
                // mid-drain.
                if (!sendForcedly && !MetricsEnabled)
                {
                    break;
                }

                //get top event,
                StoredEvent storedEvent = repository.GetTopItem();
                // A null top item means the repository is empty.
                if (storedEvent == null)
                {
                    break;
                }

                // send event and process result
                bool resumeWork = await SendMetricItem(repository, storedEvent);
                // A failed send pauses 3 seconds and ends this drain, leaving the rest for the
                // next signal.
                if (!resumeWork)
                {
                    // pause while to reduce http request
                    Task.Delay(3000).Wait();
                    break;
                }
                else
                {
                    // 50 ms gap between successful posts.
                    Task.Delay(50).Wait();
                }
            }
        }

        /// <summary>
        /// Returns true when the server accepted or ignored the item, which is then removed.
        /// Returns false when the item stays, after its retry count has been updated.
        /// </summary>
        private async Task<bool> SendMetricItem(IMetricsRepository repository, StoredEvent metricEvent)
        {
            try
            {
                // Only the outgoing copy gets a fresh timestamp; the stored data is not changed
                // here.
                string data = RefactorMetricData(metricEvent);
                MetricsPostResult metricsPostResult = await SendEventAsync(data, _cancellationTokenSource.Token);
                if (metricsPostResult.Success || metricsPostResult.IgnoreEvent)
                {
                    repository.RemoveItem(metricEvent.Id);
                    return true;
                }
                else
                {
                    UpdateRetryCount(repository, metricEvent);
                    return false;
                }
            }
            catch
            {
                // Any exception, for example from the repository calls, is reported as a failure,
                // so the drain pauses instead of ending the loop.
                return false;
            }
        }

        #region Event Operation
        /// <summary>
        /// Data is read as a five-character operation code followed by a JSON object, and the code
        /// is put back in front. If a device_info object is present, its d_time is set to the
        /// current time. If the remainder is not valid JSON, the original string is returned
        /// unchanged.
        /// </summary>
        private string RefactorMetricData(StoredEvent storedEvent)
        {
            JsonObject metricEventObj;
            var operationCode = storedEvent.Data.Substring(0, 5);

            if (JsonObject.TryParse(storedEvent.Data.Substring(5), out metricEventObj))
            {
                if (!metricEventObj.ContainsKey("device_info"))
                {
                    return operationCode + metricEventObj.ToString();
                }

                metricEventObj["device_info"].GetObject()["d_time"] = JsonValue.CreateStringValue(GarneVel.Features.Metrics.Utilities.Utils.FormatLudpDateTime(DateTimeOffset.Now));

                return operationCode + metricEventObj.ToString();
            }

            return storedEvent.Data;
        }

        /// <summary>
        /// Records a failed attempt under diagnostic.retryCount in the event's JSON and writes it
        /// back with UpdateItem.
        /// </summary>
        private void UpdateRetryCount(IMetricsRepository repository, StoredEvent storedEvent)
        {
            JsonObject metricEventObj;
            var operationCode = storedEvent.Data.Substring(0, 5);

            // If the text after the five-character code is not valid JSON, the stored event is
            // left as it is.
            if (JsonObject.TryParse(storedEvent.Data.Substring(5), out metricEventObj))
            {
                JsonObject diagnostic;
                if (!metricEventObj.ContainsKey("diagnostic"))
                {
                    diagnostic = new JsonObject();
                }
                else
                {
                    diagnostic = metricEventObj["diagnostic"].GetObject();
                }

                IJsonValue retryCount;
                if (!diagnostic.ContainsKey("retryCount"))
                {
                    // The first failure stores 0, and each later one adds 1. With MaxRetryCount at
                    // 50, the event is removed on its 52nd failure.
                    retryCount = JsonValue.CreateNumberValue(0);
                }
                else
                {
                    var retryCountTmp = diagnostic["retryCount"].GetNumber() + 1;
                    if (retryCountTmp > MaxRetryCount)
                    {
                        // Over the limit, the event is removed instead of updated.
                        repository.RemoveItem(storedEvent.Id);
                        return;
                    }

                    retryCount = JsonValue.CreateNumberValue(retryCountTmp);
                }

                diagnostic["retryCount"] = retryCount;
                metricEventObj["diagnostic"] = diagnostic;

                // The in-memory object is updated too, so it matches what the repository stores.
                storedEvent.Data = operationCode + metricEventObj.ToString();
                repository.UpdateItem(storedEvent.Id, storedEvent.Data);
            }
        }

        /// <summary>
        /// Transmits a string formatted for LUDP event collection to the LUDP endpoint
        /// defined in the _endPointUri. Exceptions are handled completely within the
        /// function.
        /// </summary>
        /// <param name="data">A string containing a LUDP formatted event.</param>
        private async Task<MetricsPostResult> SendEventAsync(string data, CancellationToken cancellationToken)
        {
            // The defaults (Success false, IgnoreEvent false, ErrorCode 400) are what a cancelled
            // or throwing send returns, which makes the item retryable.
            MetricsPostResult result = new MetricsPostResult();

            try
            {
                using (StringContent postDataText = new StringContent(data))
                {
                    // A cancelled token yields a plain failure without posting, so the item is
                    // kept for later.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.Success = false;
                        result.IgnoreEvent = false;
                        return result;
                    }

                    return await SendDataAsync(_endPointUri, postDataText, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("LudpTransmitter: Exception while transmitting LUDP event: " + ex.Message + "\n");
                result.Success = false;
                result.IgnoreEvent = false;
            }

            return result;
        }

        /// <summary>
        /// Status 200 is success; 450 and 451 mark the event to be dropped. Anything else is a
        /// retryable failure, including -1 from WebRequestAgent when the post itself failed.
        /// ErrorCode always carries the raw status.
        /// </summary>
        private async Task<MetricsPostResult> SendDataAsync(Uri uri, StringContent postData, CancellationToken cancellationToken)
        {
            MetricsPostResult result = new MetricsPostResult();

            Tuple<string, int> responseData = await _webRequestAgent.PostAsync(uri, postData, cancellationToken);
            int statusCode = responseData.Item2;
            switch (statusCode)
            {
                case 200:
                    result.Success = true;
                    break;

                case 450:
                case 451:
                    result.Success = false;
                    result.IgnoreEvent = true;
                    LogUtil.Logger.Warn($"LudpTransmitter: Response from Metric Collection SendData reports fail: {responseData.Item2}");
                    break;

                default:
                    LogUtil.Logger.Warn($"LudpTransmitter: un expected response from Metric Collection SendData {responseData.Item2}");
                    break;
            }

            result.ErrorCode = responseData.Item2;
            return result;
        }
        #endregion

        /// <summary>
        /// The log line is written for both states, but only "available" wakes the loop.
        /// </summary>
        private void OnNetworkStateChange(object sender, string available)
        {
            LogUtil.Logger.Info($"Active metric delivery signal since network state change");
            if (available == "available")
            {
                _metricsSignal.Set();
            }
        }

        /// <summary>
        /// A stored value is parsed as a bool through its string form; a missing or unparsable
        /// value counts as false.
        /// </summary>
        private void LoadPrivacyOptionFromLocal()
        {
            object metricsEnabledFromSetting = SettingsAgent.GetValue("MetricsFeature", "MetricsEnabled");
            // Try to get setting from local first.
            if (metricsEnabledFromSetting != null)
            {
                var metricsEnabled = false;
                bool.TryParse(metricsEnabledFromSetting.ToString(), out metricsEnabled);
                _metricsEnabled = metricsEnabled;
                // Only a stored true marks the privacy choice as made; a stored false leaves
                // IsPrivacyOptSet as it was.
                if (metricsEnabled)
                {
                    IsPrivacyOptSet = true;
                }
            }
            else
            {
                _metricsEnabled = false;
            }
        }
    }
}
