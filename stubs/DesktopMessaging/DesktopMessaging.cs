// Stand-in for the maker's desktop-message library (Evritra.Messaging.Desktop.Agent): its WPF pop-up
// windows are not here, so a pop-up is never rendered and each display answers NoRender. Also the
// pop-up templates of the messaging contract (Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Evritra.Messaging.Desktop.Agent.Model;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery
{
    public class Option
    {
        public string Content { get; set; }
        public string Protocol { get; set; }
        public string SiftEventParam { get; set; }
        public string SiftEventPlugin { get; set; }
    }

    public class DesktopPopupGenericTemplate
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
        public string Description { get; set; }
        public string LearnMoreDescription { get; set; }
        public List<Option> OptionList { get; set; }
    }
}

namespace Evritra.Messaging.Desktop.Agent
{
    public static class Constants
    {
        public const string WindowType = "Evritra.Messaging.Desktop.Ui.View.Windows.MessageDisplayWindow";
        public const string SLRecsOnePageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsWindow1";
        public const string SLRecsTwoPageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsTwoPageWindow";

        public enum DesktopTemplateType
        {
            SLRecsVariation1,
            SLRecsVariation2,
            generic
        }
    }

    /// <summary>How a pop-up ended (the names of both generations of the library).</summary>
    public enum DesktopDisplayResult
    {
        Unknown,
        Displayed,
        DisplayedAndClicked,
        DisplayedAndDismissed,
        Clicked,
        Canceled,
        Expired,
        Timeout,
        Invalid,
        NoRender,
        Error
    }

    public class DesktopResult
    {
        public DesktopDisplayResult DesktopDisplayResult { get; set; }
        public string EventPlugin { get; set; }
        public string EventParamForPlugin { get; set; }
    }
}

namespace Evritra.Messaging.Desktop.Agent.Model
{
    public class DesktopPopupPage
    {
        public string Header { get; set; }
        public string Description { get; set; }
        public List<Option> OptionList { get; set; }
    }

    public class DesktopPopupSLRecsTemplate
    {
        public string TitleBar { get; set; }
        public DesktopPopupPage PageOne { get; set; }
        public DesktopPopupPage PageTwo { get; set; }
    }
    public class DesktopMessage
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Header { get; set; }
        public string Subheader { get; set; }
        public string Description { get; set; }
        public string LearnMoreDescription { get; set; }
        public List<Option> OptionList { get; set; }
        public List<TextResource> LocalizationList { get; set; }
        public string FriendlyName { get; set; }
        public string AppId { get; set; }
        public string SessionId { get; set; }

        public class TextResource
        {
            public string Id { get; set; }
            public string Text { get; set; }
        }
    }

    public class SLRecsMessage
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public DesktopPopupPage PageOne { get; set; }
        public DesktopPopupPage PageTwo { get; set; }
        public List<Option> PageOneOptionList { get; set; }
        public List<Option> PageTwoOptionList { get; set; }
        public string FriendlyName { get; set; }
        public string AppId { get; set; }
        public string SessionId { get; set; }
    }
}

namespace Evritra.Messaging.Desktop.Agent.Services
{
    public class MessageManager
    {
        private static readonly MessageManager Instance = new MessageManager();

        public static MessageManager GetInstance() => Instance;

        public Task<DesktopResult> DisplayMessageAsync(DesktopMessage message, CancellationToken cancellationToken, string windowType)
            => Task.FromResult(new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.NoRender });

        public Task<DesktopResult> DisplaySLRecsMessageAsync(SLRecsMessage message, CancellationToken cancellationToken)
            => Task.FromResult(new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.NoRender });
    }

    public class MessageDisplayViewRunner
    {
        private static readonly MessageDisplayViewRunner Instance = new MessageDisplayViewRunner();

        public static MessageDisplayViewRunner GetInstance() => Instance;

        public void ShowMessageWindow(string windowName)
        {
        }
    }
}
