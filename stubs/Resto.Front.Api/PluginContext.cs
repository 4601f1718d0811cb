// Stand-in for the front program's plug-in API (Resto.Front.Api): only the members the plug-in
// uses. The host program (stubs/Host) fills PluginContext before it creates the plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }

        /// <summary>Raised when the plug-in asks the front to unload it.</summary>
        public static event Action ShutdownRequested;

        public static void Shutdown() => ShutdownRequested?.Invoke();
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationDataContext
    {
    }

    public interface IOperationService
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable RegisterIdentifierCodeHandler(IIdentifierCodeHandler handler);
        IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback);
        IUser GetCurrentUser();
        IUser GetUserById(Guid id);
        IOrder TryGetOrderById(Guid id);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
        IChequePrintingNotification BillChequePrinting { get; }
    }

    /// <summary>Subscribers add their text to a bill cheque of the given order before it is printed.</summary>
    public interface IChequePrintingNotification
    {
        IDisposable Subscribe(Func<Guid, ChequeExtensions> handler);
    }

    [Flags]
    public enum IdentifierCodeHandlerFlags
    {
        None = 0,
        CanChangeCertificateKeys = 1
    }

    public class CodeVerificationResult
    {
        public bool IsAllowed { get; set; }
    }

    public interface IIdentifierCodeHandler
    {
        string SourceKey { get; }
        string Description { get; }
        bool IsIdentifierCodeSupported(IOrder order, IOrderProductItem orderItem, string code, out IdentifierCodeHandlerFlags flags);
        bool IsIdentifierCodeSupported(IOrder order, IOrderModifierItem modifierItem, IOrderProductItem parentOrderItem, string code, out IdentifierCodeHandlerFlags flags);
        CodeVerificationResult VerifyIdentifierCode(IOrder order, IOrderProductItem orderItem, OrderItemIdentifierCode code);
        CodeVerificationResult VerifyIdentifierCode(IOrder order, IOrderModifierItem modifierItem, IOrderProductItem parentOrderItem, OrderItemIdentifierCode code);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>Names the licence module the front checks for the plug-in; the stand-in grants none.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginTitleAttribute : Attribute
    {
        public PluginTitleAttribute(string title) => Title = title;
        public string Title { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) => Description = description;
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginVendorAttribute : Attribute
    {
        public PluginVendorAttribute(string vendor) => Vendor = vendor;
        public string Vendor { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class DeviceNotStartedException : Exception
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message) => CanRetry = canRetry;
        public bool CanRetry { get; }
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        void ShowOkPopup(string title, string text);
        void ShowErrorPopup(string text);
        bool ShowYesNoPopup(string title, string text, string textAfterButtons);
        bool ShowYesNoPopup(string title, string text, string yesButtonText, string noButtonText);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes types, int? initialNumber);
        InputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings, string initialText);
    }
}
