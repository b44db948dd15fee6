using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;
using static TorraVo.Global;
using static TorraVo.JomUtils;
using JadeDotNetUtils;
using ShortDskObjectId = System.UInt64;

namespace TorraVo
{
  public class EventHandler : Root
  {
    private bool m_enabled;

    public bool enabled { 
      [return: MarshalAs(UnmanagedType.U1)]
      get { return m_enabled; }
      [param: MarshalAs(UnmanagedType.U1)]
      set { m_enabled = value; }
    }
    private string m_eventName;
    private string m_jadeEventMethodName;
    public String jadeHandlerName
    {
      get { return m_jadeEventMethodName; }
      set { m_jadeEventMethodName = value; }
    }
    private Delegate m_delegate;
    public CDotNetObject m_eventSource;
    public string m_eventType;

		public EventHandler(CDotNetObject eventSource,string eventName)
		{
			m_eventSource = eventSource;
			m_eventName = eventName;
		}

    public override unsafe int CallBack(int command,DskParam* pParam,DskParam* pRetn,string name,ShortDskObjectId* pOid)
    {
      return m_eventSource.CallBack(command,pParam,pRetn,name,pOid);
    }

		public void CreateDynamicEventHandler()
		{
			Type type = null;
			EventInfo evt = null;
			Type eventHandlerType = null;
			Type dotNetObjectType = null;
			bool isControl;
			Type[] objTypeArr = null;
			MethodInfo mi = null;
			Type[] paramArr = null;
			DynamicMethod dynamicMethodToCallCommonEventHandler = null;
			ILGenerator ilg = null;

			type = m_eventSource.GetTarget().GetType();
			evt = type.GetEvent(m_eventName);
			eventHandlerType = evt.EventHandlerType;

			dotNetObjectType = m_eventSource.GetType();
			isControl = dotNetObjectType == typeof(CDotNetControl);

			objTypeArr = new Type[4];
			objTypeArr[0] = typeof(string);
			objTypeArr[1] = typeof(int);
			objTypeArr[2] = typeof(bool);
			objTypeArr[3] = typeof(object[]);
			mi = typeof (EventHandler).GetMethod ("CommonEventHandler", objTypeArr);

			paramArr = GetDelegateParameterTypes (eventHandlerType);
			dynamicMethodToCallCommonEventHandler = new DynamicMethod ("JadeDynamicMethodToCallCommonEventHandler", null, paramArr, 
				typeof (EventHandler));

			ilg = dynamicMethodToCallCommonEventHandler.GetILGenerator ();

			ilg.DeclareLocal (typeof (object[]));

			// Fill an object[] that will contain the parameters we need to call our common event handler.
			ilg.Emit (OpCodes.Ldc_I4, (paramArr.Length - 1));
			ilg.Emit (OpCodes.Newarr, typeof (object));
			ilg.Emit (OpCodes.Stloc_0);    // Store the array (it will be the only variable in our virtual machine!)

			for (int i = 1; i < paramArr.Length; ++i) {
				byte byteIndex = System.Convert.ToByte (i);
				ilg.Emit (OpCodes.Ldloc_0);    // Push our array on the stack.
				ilg.Emit (OpCodes.Ldc_I4, (i - 1)); // Push the index in the array where we store the next parameter.
				ilg.Emit (OpCodes.Ldarg_S, byteIndex);    // Push the actual parameter to be stored in the array.
				if (paramArr [i].IsValueType) {
					ilg.Emit (OpCodes.Box, paramArr [i]);    // Wrap value types in an object.
				}
				ilg.Emit (OpCodes.Stelem_Ref);    // Pops all three values from the stack and stores it in the array as specified.
			}

			ilg.Emit (OpCodes.Ldarg_0);  // Push 'this'
			ilg.Emit (OpCodes.Ldstr, m_eventName);

			ilg.Emit (OpCodes.Ldc_I4, m_eventSource.GetDotNetId());

			if (isControl)
				ilg.Emit (OpCodes.Ldc_I4_1);
			else
				ilg.Emit (OpCodes.Ldc_I4_0);

			ilg.Emit (OpCodes.Ldloc_0);
			ilg.EmitCall (OpCodes.Call, mi, null); 

			ilg.Emit (OpCodes.Ret);

			// Now we create an actual delegate from our dynamic method's builder.
			m_delegate = dynamicMethodToCallCommonEventHandler.CreateDelegate (eventHandlerType, this);

			// Finally, we can attach the dynamically generated delegate to the event.
			evt.AddEventHandler (m_eventSource.GetTarget(), m_delegate);
		}

		/// <summary>
		/// Called from the emitted handler. An event raised on another thread than the one that
		/// created this handler reaches the host on the host's thread through ThreadJump.
		/// </summary>
		public void CommonEventHandler(string eventName, int id, bool isControl, object[] args)
		{
			if (!enabled) {
				return;
			}

			EventData eData = new EventData ();
			eData.obj = m_eventSource;
			eData.eventHandler = this;
			eData.eventName = eventName;
			eData.id = id;
			eData.guiEvent = isControl;
			eData.args = args;

			if (GetCreatingThread () == GetCurrentThreadId ()) {
				CommonEventHandlerPart2 (eData);
				return;
			}

			eData.autoResetEvent = new System.Threading.AutoResetEvent (false);
			GCHandle gch = GCHandle.Alloc (eData);
			try {
				unsafe {
					if (RunOnJadeThread (ThreadJump, (void*)GCHandle.ToIntPtr (gch)) == 0) {
						eData.autoResetEvent.WaitOne ();
					}
				}
			}
			finally {
				gch.Free ();
			}
		}

		unsafe public void CommonEventHandlerPart2(EventData eData)
		{
			int jadeRet;

			DskParam* jParam = null;
			ShortDskParam* jNewParam = null;

			// Now we need to convert our arguments to a format jade methods can understand.
			Convert con = new Convert(eData.obj.CreateJomObject);

			Object[] args = eData.args;
			int numOfParams = args.Length;
			if (numOfParams > 0) {
				jNewParam = (ShortDskParam*)GetJomMemory(numOfParams * sizeof(ShortDskParam));
				if (jNewParam == null) {
					return;
				}

				jParam = (DskParam*)DaveMem.dnew(sizeof(DskParam));
				if (jParam == null) {
					FreeJomMemory (jNewParam);
					return;
				}

				// Some compilers like VC generate redundant initialization to 0, so for now I'll initialize them manually.
				jParam->formatIndicator = VariantFormat.DSK_LIST;
				jParam->flags = 0;
				jParam->val.list.cElements = (short)numOfParams;

				for (int i=0; i<numOfParams; ++i) {
					paramCreateJadeAny ((DskParam*)&jNewParam [i], 2);
					jParam->val.list.pElement [i] = (long)&jNewParam [i];
					con.ToDskParam (args [i], (DskParam*)&jNewParam [i]);
				}
			}

			// Now we want to call our client-defined method.
			String methodName = eData.eventHandler.m_jadeEventMethodName;
			jadeRet = eData.obj.CallBack ((int)CALLBACK.HM_CALL_METHOD, jParam, null, methodName, null);
			if (jadeRet != 0) {
				Global.Log (String.Format ("Jade event method call failed with error {0}", jadeRet));
			}

			FreeJomMemory (jNewParam);
			DaveMem.delete (jParam);
		}

		public void Initialize()
		{
			CreateDynamicEventHandler ();
		}

		public Type[] GetDelegateParameterTypes(Type d)
		{
			MethodInfo invokeMethod = null;
			ParameterInfo[] paramInfoArr = null;
			Type[] typeOfDelegateParams = null;

			if (d.BaseType != typeof(MulticastDelegate)) {
				Debug.Print ("Not a delegate.");
			}

			invokeMethod = d.GetMethod ("Invoke");

			if (invokeMethod == null) {
				Debug.Print ("Not a delegate.");
			}

			paramInfoArr = invokeMethod.GetParameters ();

			typeOfDelegateParams = new Type[paramInfoArr.Length + 1];

			// The first parameter will be the EventHandler.
			typeOfDelegateParams [0] = typeof(EventHandler);

			for (int i = 0; i < paramInfoArr.Length; ++i) {
				typeOfDelegateParams[i + 1] = paramInfoArr[i].ParameterType;
			}

			return typeOfDelegateParams;
		}

		public Type GetDelegateReturnType(Type d)
		{
			MethodInfo invokeMethod = null;

			if (d.BaseType != typeof(MulticastDelegate)) {
				Debug.Print ("Not a delegate.");
			}

			invokeMethod = d.GetMethod ("Invoke");

			if (invokeMethod == null) {
				Debug.Print ("Not a delegate.");
			}

			Type retType = invokeMethod.ReturnType;

			return retType;
		}

		public void RemoveDynamicEventHandler()
		{
			EventInfo evt = null;
			Type type = null;

			type = m_eventSource.GetTarget().GetType();
			evt = type.GetEvent(m_eventName);
			evt.RemoveEventHandler (m_eventSource.GetTarget (), m_delegate);
		}

    unsafe public int ThreadJump(DskHandle* pHandle, void* pParam)
    {
      EventData eData = null;
      int retn = 0;
      IntPtr ptr = new IntPtr (pParam);
      GCHandle gch = GCHandle.FromIntPtr(ptr);

      eData = (EventData)gch.Target;

      CommonEventHandlerPart2 (eData);
      eData.autoResetEvent.Set ();

      return retn;
    }


  }
}
