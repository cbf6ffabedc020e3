using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace MelsaRa.AppBuster.WinApp.UI.Support
{
    /// <summary>
    /// Automation peer for decorative badges: reports IsControlElement = false / IsContentElement = false and
    /// exposes no children.
    /// </summary>
    public sealed class DecorativeAutomationPeer : FrameworkElementAutomationPeer
    {
        public DecorativeAutomationPeer(FrameworkElement owner) : base(owner) { }
        /// <summary>
        /// Returning false for both keeps the badge out of the control and content views of the
        /// automation tree.
        /// </summary>
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        /// <summary>
        /// Returning null reports no children, so nested elements are hidden as well.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
    }
}
