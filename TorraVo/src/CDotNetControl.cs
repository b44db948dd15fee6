/*
 * Proxies a hosted object under an integer id. That id is also stored as the .NET id. The proxy
 * adds and removes itself in the global control map under the id, and routes host callbacks
 * through the GUI callback path with the same id.
 */
using System.Windows.Forms;
using static TorraVo.Global;
using ShortDskObjectId = System.UInt64;

namespace TorraVo
{
	public class CDotNetControl : CDotNetObject
	{
		private Control m_hostedWinFormsCtrl;


		public CDotNetControl(int id) : base(id)
		{
			SetDotNetId(id);
	  }

    public override void AddToIdMap() {
      GetGlobals().g_ControlId2Proxy.Add(GetId(), this);
    }

    unsafe public override int CallBack(int command,DskParam* pParam,DskParam* pRetn,string name,ShortDskObjectId* pOid)
    {
      return CallBackGui(GetId(), command, pParam, pRetn, name, pOid);
    }

		public override int GetId() 
		{
			return GetDotNetId();
		}

    public override int DotNetType() 
		{
			return 0;
		}


    public override void RemoveFromIdMap() {
      GetGlobals().g_ControlId2Proxy.Remove(GetId());
    }

    public Control GetHostedControl()
    {
      // The as-cast stores and returns null when the target is not a WinForms Control.
      m_hostedWinFormsCtrl = GetTarget() as Control;
      Control ctrl = m_hostedWinFormsCtrl;
      return ctrl;
    }
	}
}
