// Stand-in plumbing for Visual Studio's COM objects: serves a large interop interface from a plain class by
// forwarding each call to the class's public method of the same name (property accessors included).
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    /// <summary>
    /// A transparent proxy for one or more interfaces whose calls go to same-named public methods of a
    /// target object. A call the target lacks returns E_NOTIMPL when the method returns an HRESULT and
    /// throws <see cref="NotImplementedException"/> otherwise.
    /// </summary>
    internal sealed class Forwarder : RealProxy, IRemotingTypeInfo
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private readonly object target;
        private readonly Type[] interfaces;

        private Forwarder(object target, Type[] interfaces)
            : base(interfaces[0])
        {
            this.target = target;
            this.interfaces = interfaces;
        }

        /// <summary>Returns a <typeparamref name="T"/> (also castable to <paramref name="more"/>) served by <paramref name="target"/>.</summary>
        internal static T Wrap<T>(object target, params Type[] more)
        {
            return (T)new Forwarder(target, new[] { typeof(T) }.Concat(more).ToArray()).GetTransparentProxy();
        }

        #region IRemotingTypeInfo
        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInstanceOfType(this.target) || this.interfaces.Any(i => fromType.IsAssignableFrom(i));
        }
        #endregion

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            object[] args = call.Args;
            ParameterInfo[] parameters = method.GetParameters();
            MethodInfo impl = method.DeclaringType.IsInstanceOfType(this.target) ? method
                : this.target.GetType().GetMethods().FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == args.Length);
            try
            {
                object ret;
                if (impl != null)
                {
                    ret = impl.Invoke(this.target, args);
                }
                else if (method.ReturnType == typeof(int))
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type t = parameters[i].ParameterType;
                        if (t.IsByRef && parameters[i].IsOut && t.GetElementType().IsValueType)
                            args[i] = Activator.CreateInstance(t.GetElementType());
                    }
                    ret = E_NOTIMPL;
                }
                else
                {
                    throw new NotImplementedException(method.DeclaringType.Name + "." + method.Name);
                }
                return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }
    }
}
