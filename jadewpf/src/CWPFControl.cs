/*
 * Hosts embedded controls in a WPF dock panel and relays their events and focus requests. Event
 * handlers climb the logical tree from a sender to the nearest panel of exactly this type, which
 * receives the event through ProcessEvent. SetupWFEvents hooks focus and child-added events on a
 * Windows Forms control and all its children. When a web page finishes loading, m_fixedFocus is
 * cleared, so SetFocusToControl may again move focus from the page body to the first TEXTAREA.
 * Four parallel lists record event hookups by a shared index, and RemoveEventHandlers unwinds them
 * when DestroyWindow runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;

public partial class CWPFControl : System.Windows.Controls.DockPanel
{
    public CWPFControl(int jadeId)
    {
        m_jadeId = jadeId;
    }

    #region Private Properties
    private int m_jadeId = 0;
    private object m_lastFocus = null;
    /// <summary>
    /// m_eventSourceList, m_eventNameList, m_methodList and m_delegateList are parallel: entry i in
    /// each describes one hookup, so they must always grow and shrink together.
    /// </summary>
    private List<System.Windows.FrameworkElement> m_eventSourceList;
    private List<string> m_eventNameList;
    private List<string> m_methodList;
    private List<Delegate> m_delegateList;
    private TorraVo.CDotNetControl m_hostedCtrl;
    private string m_lastError;
    private bool m_designMode;
    /// <summary>
    /// Set once focus has been forced onto a TEXTAREA; only WFDocumentCompleted resets it, when a
    /// new page finishes loading.
    /// </summary>
    private bool m_fixedFocus;
    public DesignSurface m_surface;
    public System.ComponentModel.Design.Serialization.DesignerLoader m_loader;
    #endregion
    #region Public Methods
    public void ClearLastError()
    {
        m_lastError = null;
    }

    public void DestroyWindow()
    {
        // Just make sure the Jade Control Id is reset and the control is removed from the 
        // event handler list. This is enough to stop future messages from being processed
        m_jadeId = 0;
        m_lastFocus = null;
        RemoveEventHandlers();
    }
    #pragma warning disable CA1822 // Mark members as static
    /// <summary>
    /// Works as a handler for any event: it routes the event to whichever CWPFControl owns the
    /// sender in the logical tree, not to this instance.
    /// </summary>
    public void GeneralEventHandler(object sender, EventArgs e)
    { 
        // Pass it to the CWPFControl in the logical heirarchy
        object control = sender;
        // Navigate up the tree until we get to a CWPFControl
        // or the tree ends
        while (control != null) { 
            // Was it a CWPFControl?
            if (ReferenceEquals(control.GetType(), typeof(CWPFControl))) { 
                // Yes, send it
                if (e != null) { 
                    ((CWPFControl)control).ProcessEvent(sender, e);
                }
                // The type test is exact, so a subclass of CWPFControl is climbed past rather than
                // matched; the climb stops at the first match even when a null e meant nothing was
                // sent.
                break;
            }
            // A context menu is not in the logical tree of the element it opens on, so the climb
            // hops to its PlacementTarget; a null target ends the loop.
            if (ReferenceEquals(control.GetType(), typeof(System.Windows.Controls.ContextMenu))) { 
                // The PlacementTarget is probably our parent
                control = ((System.Windows.Controls.ContextMenu)control).PlacementTarget;
            } else {
                // Each step casts to DependencyObject; reaching a root returns null and ends the
                // loop with no panel found.
                control = System.Windows.LogicalTreeHelper.GetParent((DependencyObject)control);
            }
        }

        // Keeps this panel reachable until the end of the call; the same pattern closes the other
        // methods.
        System.GC.KeepAlive(this);
    }

    #pragma warning restore CA1822 // Mark members as static
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("JadeDotNet.CodeRuleSupport.0.3.0", "RR006:StringsRule", Justification = "It is interop.")]
    public string GetLastError()
    {
        return m_lastError;
    }

    /// <summary>
    /// Gives null when hostedCtrl or its target is missing, or when the target does not derive from
    /// the Windows Forms Control class.
    /// </summary>
    public System.Windows.Forms.Control GetWindowFormsControl()
    {
        System.Windows.Forms.Control windowsFormsControl = null;
        if (hostedCtrl == null) { 
            return null;
        }

        if (hostedCtrl.GetTarget() == null)
        { 
            GC.KeepAlive(this);
            return null;
        }

        var typ = hostedCtrl.GetTarget().GetType();
        // IsSubclassOf is false for the Control class itself, so only derived control types are
        // returned.
        if (typ.IsSubclassOf(typeof(System.Windows.Forms.Control)))
        {
            windowsFormsControl = (System.Windows.Forms.Control)hostedCtrl.GetTarget();
            GC.KeepAlive(this);
            return windowsFormsControl;
        }
        GC.KeepAlive(this);
        return null;
    }

    /// <summary>
    /// Hooks GeneralEventHandler to the event eventName of the element called name, so that the
    /// event calls the host method methodName. An unknown element or event sets the last error.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool AddEventHandler(string name, string eventName, string methodName)
    {
        FrameworkElement control = JadeWpfModule.FindLogicalName(name, this);
        System.Reflection.EventInfo eventInfo = control?.GetType().GetEvent(eventName);
        Delegate handler = null;
        if (eventInfo != null)
        {
            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                typeof(CWPFControl).GetMethod(nameof(GeneralEventHandler)), false);
        }
        if (handler == null)
        {
            m_lastError = "No event " + eventName + " on an element named " + name;
            GC.KeepAlive(this);
            return false;
        }

        eventInfo.AddEventHandler(control, handler);
        if (m_eventSourceList == null)
        {
            m_eventSourceList = new List<FrameworkElement>();
            m_eventNameList = new List<string>();
            m_methodList = new List<string>();
            m_delegateList = new List<Delegate>();
        }
        m_eventSourceList.Add(control);
        m_eventNameList.Add(eventName);
        m_methodList.Add(methodName);
        m_delegateList.Add(handler);
        GC.KeepAlive(this);
        return true;
    }

    public void ListHeirarchy()
    {
        JadeWpfModule.ListLogicalTree(this, 0);
        JadeWpfModule.ListVisualTree(this, 0);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Calls the host method of each hookup whose source is sender; a routed event must also match
    /// the hookup's event name.
    /// </summary>
    public unsafe void ProcessEvent(object sender, EventArgs e)
    {
        // DestroyWindow reset the id: no more messages
        if (m_jadeId == 0 || m_eventSourceList == null) {
            return;
        }

        string routedName = (e as RoutedEventArgs)?.RoutedEvent?.Name;
        for (int index = 0; index < m_eventSourceList.Count; index++) {
            if (!ReferenceEquals(m_eventSourceList[index], sender) ||
                (routedName != null && m_eventNameList[index] != routedName)) {
                continue;
            }
            try {
                int result = TorraVo.Global.CallBackGui(m_jadeId, (int)TorraVo.CALLBACK.HM_CALL_METHOD, null, null, m_methodList[index], null);
                if (result != 0) {
                    m_lastError = "Host method " + m_methodList[index] + " failed with error " + result;
                }
            }
            catch (Exception ex) {
                m_lastError = ex.Message;
            }
        }
        GC.KeepAlive(this);
    }

    public void RemoveEventHandlers()
    {
        // Remove the event handlers we set previously, start from the end of the list and work backwards
        if (m_eventSourceList != null && m_eventSourceList.Count > 0) { 
            // Working from the last entry means each RemoveAt trims the end of all four lists, so
            // the shared index stays valid on every pass.
            do { 
                int index = m_eventSourceList.Count - 1;
                FrameworkElement control = m_eventSourceList[index];
                // Remove the Xaml based event?
                System.Type controlType = control.GetType();
                // The event is looked up by name on the source's runtime type; if it is not found,
                // nothing is detached but the entry is still dropped.
                System.Reflection.EventInfo eventInfo =
                    controlType.GetEvent(m_eventNameList[index]);
                if (eventInfo != null) { 
                    eventInfo.RemoveEventHandler(control, m_delegateList[index]);
               }
                // If not forget about it
                m_eventSourceList.RemoveAt(index);
                m_eventNameList.RemoveAt(index);
                m_methodList.RemoveAt(index);
                m_delegateList.RemoveAt(index);
            } while (m_eventSourceList.Count > 0);
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the result as a one-byte bool for interop callers.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SetFocusToControl(System.Object nextFocus)
    {
        // With no target, focus goes to the hosted Windows Forms control if there is one,
        // otherwise to this panel.
        if (nextFocus == null)
        { 
            var formsControl = GetWindowFormsControl();
            if (formsControl != null) { 
                var retval = formsControl.Focus();
                GC.KeepAlive(this);
                return retval;
            }
            
            GC.KeepAlive(this);
            return Focus();
        }

        // Browsers match by exact type or subclass; a browser with no Document skips this block
        // and is focused by the Windows Forms branch below.
        if ((nextFocus.GetType() == typeof(System.Windows.Forms.WebBrowser)) ||
            (nextFocus.GetType().IsSubclassOf(typeof(System.Windows.Forms.WebBrowser))))
        {
            // Special case for WebBrowsers
            var wb = (System.Windows.Forms.WebBrowser)nextFocus;
            if ((wb.Document != null))
            {
                if (!wb.Focused)
                {
                    wb.Focus();
                }

                // Force the focus onto the correct element if we are
                // not already on one.
                // I only do this once otherwise it gets confused
                // with user attempts to set the focus
                if (!m_fixedFocus)
                {
                    // For some reason a 'TEXTAREA' losses the focus when the page loads
                    // although it would be more efficient to set the focus to the real control right at the start

                    if ((wb.Document.ActiveElement != null))
                    {
                        string bodyTag = "BODY";
                        // An active BODY element means no field has focus, so the first TEXTAREA
                        // in document order takes it and m_fixedFocus blocks a repeat until the
                        // next page completes.
                        if ((wb.Document.ActiveElement.TagName == bodyTag)) {
                            foreach (System.Windows.Forms.HtmlElement item in wb.Document.All)
                            {
                                string textAreaTag = "TEXTAREA";
                                if ((item.TagName == textAreaTag)) { 
                                    item.Focus();
                                    m_fixedFocus = true;
                                    GC.KeepAlive(this);
                                    return true;
                                }
                            }
                        }
                    }
                }

                // Send it as is...
                wb.Document.ActiveElement?.Focus();
                GC.KeepAlive(this);
                return true;
            }
        }

        // Windows Forms controls report whether Focus succeeded, while WPF controls below always
        // report true whatever Focus returns.
        if (nextFocus.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))
        {
            var retval = ((System.Windows.Forms.Control)nextFocus).Focus();
            GC.KeepAlive(this);
            return retval;
        }

        if (nextFocus.GetType().IsSubclassOf(typeof(System.Windows.Controls.Control))) { 
            ((System.Windows.Controls.Control)nextFocus).Focus();
            GC.KeepAlive(this);
            return true;
        }
        
        // Any other object, including an instance of exactly the Windows Forms Control class,
        // moves focus to the panel itself.
        return Focus();
    }
    #endregion

    #region Public Properties
    public TorraVo.CDotNetControl hostedCtrl
    {
        get
        {
            return m_hostedCtrl;
        }
        set
        {
            m_hostedCtrl = value;
            SetupWFEvents(GetWindowFormsControl());
        }
    }
    public int GetId() => m_jadeId;
    public bool designMode
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return m_designMode;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            m_designMode = value;
        }
    }
    #endregion

    #region Overrides of FrameworkElement
    /// <summary>
    /// Base handling runs first; then the wheel event's original source, which may be any element
    /// inside the panel, goes to SendLogicalWithName.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        SendLogicalWithName(e.OriginalSource);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Hands a wheel movement over any element to the nearest named control's MouseWheel hookup,
    /// which an inner scroller may otherwise keep from it.
    /// </summary>
    protected void SendLogicalWithName(object source)
    {
        FrameworkElement named = JadeWpfModule.FindLogicalWithName(source);
        if (named != null) {
            ProcessEvent(named, new RoutedEventArgs(UIElement.MouseWheelEvent, source));
        }
        GC.KeepAlive(this);
    }
    #endregion

    #region Winforms Support Methods
    /// <summary>
    /// Recursion covers the control's current children, and controls added later are hooked through
    /// WFControlAdded; calling this twice on one control adds each handler twice.
    /// </summary>
    protected void SetupWFEvents(System.Windows.Forms.Control ctrl)
    {
        if ((ctrl != null)) { 
            ctrl.ControlAdded += new System.Windows.Forms.ControlEventHandler(WFControlAdded);
            ctrl.GotFocus += new System.EventHandler(WFGotFocus);
            ctrl.LostFocus += new System.EventHandler(WFLostFocus);
        
            // We need to check if is is a WebBrowser control as well
            if ((ctrl.GetType() == typeof(System.Windows.Forms.WebBrowser)) ||
                (ctrl.GetType().IsSubclassOf(typeof(System.Windows.Forms.WebBrowser)))) { 
                ((System.Windows.Forms.WebBrowser)ctrl).DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(WFDocumentCompleted);
            }
        
            if (!(ctrl.HasChildren)) { 
                GC.KeepAlive(this);
                return;
            }
        
            foreach (System.Windows.Forms.Control item in ctrl.Controls)
            {
                SetupWFEvents(item);
            }
            GC.KeepAlive(this);
        }
    }

    protected void WFGotFocus(Object sender, EventArgs e)
    {
        m_lastFocus = sender;
    }

    protected void WFLostFocus(Object sender, EventArgs e)
    {
        if (ReferenceEquals(m_lastFocus, sender)) {
            m_lastFocus = null;
        }
    }

    protected void WFControlAdded(Object sender, ControlEventArgs e)
    {
        if ((e != null) && e.Control != null) { 
            // Only types deriving from the Windows Forms Control class are hooked; an instance of
            // exactly that class is skipped.
            if (!(e.Control.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))) { 
                GC.KeepAlive(this);
                return;
            }

            var control = e.Control;
            SetupWFEvents(control);
        }
        else { 
            GC.KeepAlive(this);
        }
    }
    #endregion

    #region Web Browser support methods
    protected void WFDocumentCompleted(Object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
    { 
        // Clearing the flag first means every completed page re-arms the one-time TEXTAREA fix,
        // even when the method returns early below.
        m_fixedFocus = false;
    
        var winForms = GetWindowFormsControl();
        if (winForms != null)
        {
            // This local Focus hides the panel's Focus method and holds whatever JadeWpfModule.FindFocus
            // returns for the hosted control.
            var Focus = JadeWpfModule.FindFocus(winForms);
            if ((Focus == null)) { 
                GC.KeepAlive(this);
                return;
            }
        
            if (Focus.GetType() != typeof(System.Windows.Forms.WebBrowser) && !Focus.GetType().IsSubclassOf(typeof(System.Windows.Forms.WebBrowser)))
            {
                GC.KeepAlive(this);
                return;
            }

            var wb = (System.Windows.Forms.WebBrowser)Focus;
            if ((wb.Document != null) && (wb.Document.ActiveElement != null))
            {
                string bodyTag = "BODY";
                // If BODY is active after a load, such as after moving back or forward,
                // SetFocusToControl runs on the browser, which can now redo the TEXTAREA fix.
                if ((wb.Document.ActiveElement.TagName == bodyTag))
                {
                    // Force a set focus if the Body tag is selected
                    // which would indicate that we had a page change like a back or forward
                    SetFocusToControl(wb);
                }
            }
        }
    }
    #endregion
}
