// Stand-in for the Kactus application server: hosts KactusServer (IKBpRopuiWCF) on
// net.tcp://localhost:PORT/IKBpRopuiWCF under Mono, whose typed formatter ignores
// [ServiceKnownType], so each message is dispatched by hand with the contract's own types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using KBpRopuiBD.ServiceReference;

namespace KBpRopuiWCF
{
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IUntyped
    {
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Process(Message request);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, AddressFilterMode = AddressFilterMode.Any)]
    public class Dispatcher : IUntyped
    {
        const string Ns = "http://kactus";
        readonly KactusServer server = new KactusServer();

        static DataContractSerializer Part(Type type, string name)
        {
            return new DataContractSerializer(type, name, Ns, new[] { typeof(object[]) });
        }

        public Message Process(Message request)
        {
            MethodInfo method = typeof(IKBpRopuiWCF).GetMethods().First(m =>
                m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            OperationContractAttribute operation = method.GetCustomAttribute<OperationContractAttribute>();
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            Message reply;
            try
            {
                XmlDictionaryReader reader = request.GetReaderAtBodyContents();
                reader.ReadStartElement(method.Name, Ns);
                for (int i = 0; i < parameters.Length; i++)
                    if (!parameters[i].IsOut)
                        args[i] = Part(PartType(parameters[i]), parameters[i].Name).ReadObject(reader);
                if (server.Usuario == null && method.Name != "ProgramLogin" && method.Name != "BuscarFechaServidor")
                    throw new InvalidOperationException("No ha iniciado sesión: llame primero a ProgramLogin");
                object result = method.Invoke(server, args);
                List<Tuple<string, Type, object>> parts = new List<Tuple<string, Type, object>>();
                if (method.ReturnType != typeof(void))
                    parts.Add(Tuple.Create(method.Name + "Result", method.ReturnType, result));
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType.IsByRef)
                        parts.Add(Tuple.Create(parameters[i].Name, PartType(parameters[i]), args[i]));
                reply = Message.CreateMessage(request.Version, operation.ReplyAction, new Body(method.Name + "Response", parts));
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException ? e.InnerException : e;
                MessageFault fault = MessageFault.CreateFault(FaultCode.CreateSenderFaultCode(null), new FaultReason(error.Message));
                reply = Message.CreateMessage(request.Version, fault, operation.ReplyAction);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static Type PartType(ParameterInfo parameter)
        {
            return parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
        }

        class Body : BodyWriter
        {
            readonly string name;
            readonly List<Tuple<string, Type, object>> parts;

            public Body(string name, List<Tuple<string, Type, object>> parts) : base(true)
            {
                this.name = name;
                this.parts = parts;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(name, Ns);
                foreach (Tuple<string, Type, object> part in parts)
                    Part(part.Item2, part.Item1).WriteObject(writer, part.Item3);
                writer.WriteEndElement();
            }
        }
    }

    public static class Program
    {
        // Usage: mono KBpRopuiWCF.exe PORT; stops when standard input closes.
        public static void Main(string[] args)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            ServiceHost host = new ServiceHost(typeof(Dispatcher));
            host.AddServiceEndpoint(typeof(IUntyped), binding, "net.tcp://localhost:" + args[0] + "/IKBpRopuiWCF");
            host.Open();
            Console.WriteLine("KBpRopuiWCF stand-in listening on port " + args[0]);
            Console.In.ReadToEnd();
            host.Abort();
        }
    }
}
