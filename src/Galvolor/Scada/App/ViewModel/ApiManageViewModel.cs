using System;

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

        public ApiManageViewModel()
        {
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
