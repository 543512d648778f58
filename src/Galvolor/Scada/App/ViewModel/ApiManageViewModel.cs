/*
 * Hosts the self-hosted Web API and exposes its state for binding. The constructor reads the base
 * address, maps attribute-routed controllers, opens the server synchronously and stores a status
 * text for either success or failure. The eight Int64 counters are plain bindable properties that
 * start at zero, and nothing in this class changes them afterwards.
 */
using Galvolor.Scada.App.Common;
using System;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace Galvolor.Scada.App.ViewModel
{
    public class ApiManageViewModel : ViewModelBase
    {
        string _apiURl;
        private string _apiStatus;
        private Int64 _api1SuccessTime = 0;
        private Int64 _api1FailTime = 0;
        private Int64 _api2SuccessTime = 0;
        private Int64 _api2FailTime = 0;
        private Int64 _api3SuccessTime = 0;
        private Int64 _api3FailTime = 0;
        private Int64 _api4SuccessTime = 0;
        private Int64 _api4FailTime = 0;
        public string ApiUrl { get => _apiURl; set => SetProperty(ref _apiURl, value,nameof(ApiUrl)); }
        public string ApiStatus { get => _apiStatus; set => SetProperty(ref _apiStatus, value,nameof(ApiStatus)); }

        /// <summary>
        /// Web API 服务
        /// </summary>
        private HttpSelfHostServer _server;

        /// <summary>
        /// 读取接口地址并在该地址开启 Web API（特性路由）
        /// </summary>
        public ApiManageViewModel()
        {
            // The address is read before the try, so a failed start still shows the address next
            // to the error status.
            ApiUrl = new ApiUrlHelper().ReadApiUrl();
            try
            {
                var config = new HttpSelfHostConfiguration(ApiUrl);
                // Only controllers with route attributes are reachable, because no
                // convention-based route is added to the configuration.
                config.MapHttpAttributeRoutes();
                _server = new HttpSelfHostServer(config);
                // Blocking on OpenAsync means construction does not finish until the listener is
                // open, and any failure while building the configuration or opening the server
                // lands in the catch below.
                _server.OpenAsync().Wait();
                ApiStatus = "运行中";
            }
            catch (Exception ex)
            {
                // The exception message is appended so the bound status shows the cause. After
                // this branch _server is either null or created but not open.
                ApiStatus = "启动失败：" + ex.Message;
            }
        }

        public Int64 Api1SuccessTime { get => _api1SuccessTime; set => SetProperty(ref _api1SuccessTime, value, nameof(Api1SuccessTime)); }
        public Int64 Api1FailTime { get => _api1FailTime; set => SetProperty(ref _api1FailTime, value, nameof(Api1FailTime)); }
        public Int64 Api2SuccessTime { get => _api2SuccessTime; set => SetProperty(ref _api2SuccessTime, value, nameof(Api2SuccessTime)); }
        public Int64 Api2FailTime { get => _api2FailTime; set => SetProperty(ref _api2FailTime, value, nameof(Api2FailTime)); }
        public Int64 Api3SuccessTime { get => _api3SuccessTime; set => SetProperty(ref _api3SuccessTime, value, nameof(Api3SuccessTime)); }
        public Int64 Api3FailTime { get => _api3FailTime; set => SetProperty(ref _api3FailTime, value, nameof(Api3FailTime)); }
        public Int64 Api4SuccessTime { get => _api4SuccessTime; set => SetProperty(ref _api4SuccessTime, value, nameof(Api4SuccessTime)); }
        public Int64 Api4FailTime { get => _api4FailTime; set => SetProperty(ref _api4FailTime, value, nameof(Api4FailTime)); }
    }
}
