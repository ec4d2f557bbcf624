// Makes the Acrobat stand-ins COM objects in Mono's eyes: PDF2Text gives each Acrobat object it is
// done with to Marshal.ReleaseComObject, and Mono accepts there only a Mono RCW, a transparent proxy
// whose real proxy is Mono.Interop.ComInteropProxy. A ContextBoundObject class carrying this
// attribute is created as such a proxy over the COM callable wrapper (IUnknown) of an uninitialised
// instance of itself. That instance is attached as the proxy's server and the proxy is bound to the
// creating context, so Mono runs the constructor and every call directly on the instance (a
// same-context call on a context-bound proxy skips the message sinks, and field access goes to the
// attached server). ComInteropProxy, RealProxy.AttachServer and RealProxy._targetContext are not
// public in Mono's corlib, hence the reflection.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Threading;

namespace Acrobat
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ComObjectProxyAttribute : ProxyAttribute
    {
        private static readonly ConstructorInfo mNewComInteropProxy = typeof(object).Assembly
            .GetType("Mono.Interop.ComInteropProxy", true)
            .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), typeof(Type) }, null);
        private static readonly MethodInfo mAttachServer =
            typeof(RealProxy).GetMethod("AttachServer", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo mTargetContext =
            typeof(RealProxy).GetField("_targetContext", BindingFlags.Instance | BindingFlags.NonPublic);

        public override MarshalByRefObject CreateInstance(Type serverType)
        {
            MarshalByRefObject server = (MarshalByRefObject)FormatterServices.GetUninitializedObject(serverType);
            IntPtr unknown = Marshal.GetIUnknownForObject(server);
            try
            {
                RealProxy proxy = (RealProxy)mNewComInteropProxy.Invoke(new object[] { unknown, serverType });
                mAttachServer.Invoke(proxy, new object[] { server });
                mTargetContext.SetValue(proxy, Thread.CurrentContext);
                MarshalByRefObject rcw = (MarshalByRefObject)proxy.GetTransparentProxy();
                // Mono's ReleaseComObject (and the RCW's finalizer) let go of the IUnknown only once
                // one of the RCW's interfaces has been fetched: fetch IDispatch, or the COM callable
                // wrapper would keep the instance alive for good.
                Marshal.Release(Marshal.GetIDispatchForObject(rcw));
                return rcw;
            }
            finally
            {
                // The proxy took its own reference to the IUnknown.
                Marshal.Release(unknown);
            }
        }
    }
}
