/*
 * Makes SimpleIoc's default container the CommonServiceLocator provider, registers the view models
 * and services, and exposes each view model as a property that resolves it from the locator. The
 * provider has to be set here before ServiceLocator.Current is used elsewhere, for example in
 * ActivePage or NodeManageViewModel.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using Galvolor.Scada.App.Common;
using Galvolor.Scada.App.ViewModel;

using Wpf.Ui;

namespace Galvolor.Scada.App.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<MainViewModel>();

            SimpleIoc.Default.Register<ContentDialogService>();
            SimpleIoc.Default.Register<SnackbarService>();

            // Registered so the container can supply the Logger that NodeManageViewModel's
            // constructor takes.
            SimpleIoc.Default.Register<Logger>();


            SimpleIoc.Default.Register<NodeManageViewModel>();
            SimpleIoc.Default.Register<AboutViewModel>();
            SimpleIoc.Default.Register<ActiveViewModel>();
            SimpleIoc.Default.Register<ApiManageViewModel>();

        }

        /// <summary>
        /// SimpleIoc's GetInstance without a key returns one cached instance per type, so every
        /// read of these properties gives the same object.
        /// </summary>
        public MainViewModel MainViewModel => ServiceLocator.Current.GetInstance<MainViewModel>();
        public ContentDialogService ContentDialogService => ServiceLocator.Current.GetInstance<ContentDialogService>();

        public NodeManageViewModel NodeManageViewModel => ServiceLocator.Current.GetInstance<NodeManageViewModel>();

        public ApiManageViewModel ApiManageViewModel => ServiceLocator.Current.GetInstance<ApiManageViewModel>();

        public ActiveViewModel ActiveViewModel => ServiceLocator.Current.GetInstance<ActiveViewModel>();

        public AboutViewModel AboutViewModel => ServiceLocator.Current.GetInstance<AboutViewModel>();


        public static void Cleanup()
        {
        }

        
    }
}
