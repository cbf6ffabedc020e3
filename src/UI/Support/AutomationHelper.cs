using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaRa.AppBuster.WinApp.UI.Support
{
    /// <summary>UI Automation helpers for the accessibility pass (automation ids, names, states, peers).</summary>
    public static class AutomationHelper
    {
        // ItemStatus values passed to SetState.
        public const string StateLoading = "Loading";
        public const string StateReady = "Ready";
        public const string StateRunning = "Running";
        public const string StateFinished = "Finished";

        /// <summary>
        /// ItemContainerStyle.AutomationProperties.* setters are not allowed in Style setters, so item
        /// containers (DataGridRow/ListViewItem/ComboBoxItem, realized lazily) get their AutomationIds/Names
        /// here right away and again whenever container generation completes.
        /// nameOf may be null to leave the automatically computed name (e.g. ComboBoxItem text) untouched.
        /// </summary>
        public static void ApplyToContainers(ItemsControl itemsControl, Func<object, string?> automationIdOf, Func<object, string?>? nameOf = null)
        {
            void Apply()
            {
                foreach (object item in itemsControl.Items)
                {
                    // ContainerFromItem gives null for items whose container is not realized yet.
                    // They are skipped here and handled on a later generation pass.
                    if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is not DependencyObject container)
                    {
                        continue;
                    }

                    string? automationId = automationIdOf(item);
                    // A null or empty id leaves the existing value as it is rather than clearing
                    // it.
                    if (!string.IsNullOrEmpty(automationId))
                    {
                        AutomationProperties.SetAutomationId(container, automationId);
                    }

                    string? name = nameOf?.Invoke(item);
                    if (!string.IsNullOrEmpty(name))
                    {
                        AutomationProperties.SetName(container, name);
                    }
                }
            }

            // Re-applies whenever generation completes, for example after scrolling realizes new
            // containers.
            itemsControl.ItemContainerGenerator.StatusChanged += (_, _) =>
            {
                if (itemsControl.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                {
                    return;
                }

                Apply();
            };

            // This covers the containers that already exist at call time.
            Apply();
        }

        /// <summary>
        /// Sets AutomationProperties.ItemStatus and raises PropertyChanged (state readable in Inspect.exe).
        /// The event is only raised once the element has an automation peer; otherwise only the property is set.
        /// </summary>
        public static void SetState(UIElement element, string state)
        {
            string? old = AutomationProperties.GetItemStatus(element);
            // An unchanged state returns early, so no duplicate notification is raised.
            if (string.Equals(old, state, StringComparison.Ordinal))
            {
                return;
            }

            AutomationProperties.SetItemStatus(element, state);
            // FromElement returns null when no peer exists yet, and then only the property
            // changes.
            UIElementAutomationPeer.FromElement(element)?.RaisePropertyChangedEvent(AutomationElementIdentifiers.ItemStatusProperty, old, state);
        }

        /// <summary>Raises LiveRegionChanged on the element so assistive technology announces its content.</summary>
        public static void Announce(UIElement element)
        {
            // Unlike SetState, this creates the peer if it is missing, so the announcement is
            // still raised.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
