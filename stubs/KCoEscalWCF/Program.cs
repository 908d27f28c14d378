// Stand-in for the Kactus application server KCoEscalWCF, which can't be had: it hosts the contract
// IKCoEscalWCF over net.tcp with TLS (its own certificate for localhost, localhost.pfx) under Mono and
// computes every answer from what it is sent, on one in-memory SQLite database. Its sign-in lets in any
// non-empty user and password.
// Usage: mono KCoEscalWCF.exe [port=8523] [idle seconds=600]
using KCoEscalBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace KCoEscalWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class KCoEscalWCF : IKCoEscalWCF
    {
        static readonly SqliteConnection g_conexion = new SqliteConnection("Data Source=:memory:");
        string g_usuario = null;
        string g_empresa = null;

        static void Main(string[] args)
        {
            string pStPuerto = args.Length > 0 ? args[0] : "8523";
            int pSegundos = args.Length > 1 ? int.Parse(args[1]) : 600;
            g_conexion.Open();
            Ejecutar("create table PROGRAMAS(CODIGO, RUTA); create table SALIDAS(PROGRAMA, USUARIO, EMPRESA, FECHA); create table RMT(ID integer primary key, USUARIO, DATOS)");
            string pStDireccion = "net.tcp://localhost:" + pStPuerto + "/KCoEscalWCF";
            // Mono no sabe subir net.tcp a TLS: el servicio escucha en claro solo en un puerto interno de
            // loopback y Main atiende el puerto publico con TLS (ver Atender)
            TcpListener pEscucha = new TcpListener(IPAddress.Loopback, 0);
            pEscucha.Start();
            int pPuertoInterno = ((IPEndPoint)pEscucha.LocalEndpoint).Port;
            pEscucha.Stop();
            ServiceHost pHost = new ServiceHost(typeof(KCoEscalWCF));
            pHost.AddServiceEndpoint(typeof(IKCoEscalWCF), new NetTcpBinding(SecurityMode.None), pStDireccion, new Uri("net.tcp://" + IPAddress.Loopback + ":" + pPuertoInterno + "/KCoEscalWCF"));
            foreach (OperationDescription pOperacion in pHost.Description.Endpoints[0].Contract.Operations)
            {
                pOperacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                pOperacion.Behaviors.Add(new Serializador(pOperacion));
            }
            pHost.Description.Behaviors.Add(new Despachador(pSegundos * 1000));
            pHost.Open();
            X509Certificate2 pCertificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");
            pEscucha = new TcpListener(IPAddress.Any, int.Parse(pStPuerto));
            pEscucha.Start();
            Console.WriteLine("KCoEscalWCF escuchando en " + pStDireccion);
            while (true)
            {
                TcpClient pCliente = pEscucha.AcceptTcpClient();
                new Thread(() => Atender(pCliente, pPuertoInterno, pCertificado)).Start();
            }
        }

        // Lee el preambulo net.tcp de pCliente hasta su pedido de TLS (registro 0x09), lo acepta (0x0A), se
        // autentica con pCertificado y pasa la conexion descifrada, con el preambulo leido, al puerto interno.
        // Un cliente que no pide TLS (o llega al fin del preambulo, 0x0C) no se atiende.
        static void Atender(TcpClient pCliente, int pPuertoInterno, X509Certificate2 pCertificado)
        {
            using (TcpClient pServicio = new TcpClient())
            {
                try
                {
                    Stream pEntrada = pCliente.GetStream();
                    MemoryStream pPreambulo = new MemoryStream();
                    int pRegistro;
                    while ((pRegistro = pEntrada.ReadByte()) != 0x09)
                    {
                        if (pRegistro < 0 || pRegistro > 0x04)
                        {
                            return;
                        }
                        pPreambulo.WriteByte((byte)pRegistro);
                        // version: 2 bytes; modo y codificacion conocida: 1; via y codificacion extendida: largo y texto
                        int pLargo = pRegistro == 0x00 ? 2 : pRegistro == 0x01 || pRegistro == 0x03 ? 1 : Largo(pEntrada, pPreambulo);
                        for (int i = 0; i < pLargo; i++)
                        {
                            pPreambulo.WriteByte((byte)pEntrada.ReadByte());
                        }
                    }
                    int pLargoPedido = Largo(pEntrada, new MemoryStream());
                    for (int i = 0; i < pLargoPedido; i++)
                    {
                        pEntrada.ReadByte();
                    }
                    pEntrada.WriteByte(0x0A);
                    SslStream pSeguro = new SslStream(pEntrada);
                    pSeguro.AuthenticateAsServer(pCertificado);
                    pServicio.Connect(IPAddress.Loopback, pPuertoInterno);
                    Stream pSalida = pServicio.GetStream();
                    pSalida.Write(pPreambulo.ToArray(), 0, (int)pPreambulo.Length);
                    Task.WaitAny(pSeguro.CopyToAsync(pSalida), pSalida.CopyToAsync(pSeguro));
                }
                catch (Exception)
                {
                }
                finally
                {
                    pCliente.Close();
                }
            }
        }

        // Lee un entero de 7 bits por byte de pEntrada, copiando sus bytes en pCopia
        static int Largo(Stream pEntrada, Stream pCopia)
        {
            int pLargo = 0;
            for (int pDesplazamiento = 0; ; pDesplazamiento += 7)
            {
                int pByte = pEntrada.ReadByte();
                pCopia.WriteByte((byte)pByte);
                pLargo |= (pByte & 0x7F) << pDesplazamiento;
                if (pByte < 0x80)
                {
                    return pLargo;
                }
            }
        }

        // Ejecuta pStSql con pValores en sus ?: las filas (a lo sumo pCount si pCount >= 0), o [filas afectadas]
        static object[] Ejecutar(string pStSql, object[] pValores = null, int pCount = -1)
        {
            lock (g_conexion)
            {
                using (SqliteCommand pComando = new SqliteCommand(pStSql, g_conexion))
                {
                    foreach (object pValor in pValores ?? new object[0])
                    {
                        pComando.Parameters.Add(new SqliteParameter { Value = pValor });
                    }
                    using (SqliteDataReader pLector = pComando.ExecuteReader())
                    {
                        List<object> pFilas = new List<object>();
                        while ((pCount < 0 || pFilas.Count < pCount) && pLector.Read())
                        {
                            object[] pFila = new object[pLector.FieldCount];
                            pLector.GetValues(pFila);
                            pFilas.Add(pFila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        if (pLector.FieldCount == 0)
                        {
                            pLector.Close();
                            return new object[] { pLector.RecordsAffected };
                        }
                        return pFilas.ToArray();
                    }
                }
            }
        }

        void Ingresado()
        {
            if (g_usuario == null)
            {
                throw new InvalidOperationException("Debe ingresar primero (ProgramLogin)");
            }
        }

        static object[] Valores(object pValor)
        {
            return pValor as object[] ?? new object[] { pValor };
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            pStError = "";
            if (pDataIN == null || pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o clave vacios";
                return 1;
            }
            g_usuario = (string)pDataIN[0];
            pDataOUT = new object[] { g_usuario };
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Ingresado();
            g_empresa = Convert.ToString(pDataIN[0]);
        }

        public DateTime BuscarFechaServidor()
        {
            Ingresado();
            return DateTime.Now;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Ingresado();
            pStError = "";
            try
            {
                pDataOUT = Ejecutar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Ingresado();
            pDataOUT = pDataIN;
            return 0;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Ingresado();
            Ejecutar("insert into SALIDAS values (?, ?, ?, ?)", new object[] { pStCodProg, g_usuario, g_empresa, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Ingresado();
            pDataOUT = pArrPrograma.Select(c => Ejecutar("select RUTA from PROGRAMAS where CODIGO = ?", new[] { c }).Select(f => ((object[])f)[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Ingresado();
            object[] pFila = (object[])Ejecutar("insert into RMT(USUARIO, DATOS) values (?, ?); select last_insert_rowid()", new object[] { g_usuario, string.Join("|", pDataIN) })[0];
            return Convert.ToInt32(pFila[0]);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Ingresado();
            object[] pFilas = Ejecutar(string.IsNullOrEmpty(CommandText) ? "select * from " + ProviderName : CommandText, Params, Count);
            RecsOut = pFilas.Length;
            return pFilas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Ingresado();
            ErrorCount = 0;
            List<object> pErrores = new List<object>();
            foreach (object pFila in (object[])Delta)
            {
                try
                {
                    object[] pValores = Valores(pFila);
                    Ejecutar("insert into " + ProviderName + " values (" + string.Join(", ", pValores.Select(v => "?")) + ")", pValores);
                }
                catch (SqliteException ex)
                {
                    ErrorCount++;
                    pErrores.Add(ex.Message);
                    if (MaxErrors >= 0 && ErrorCount > MaxErrors)
                    {
                        break;
                    }
                }
            }
            return ErrorCount == 0 ? null : pErrores.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Ingresado();
            Ejecutar(CommandText, Valores(Params));
        }

        public object AS_GetProviderNames()
        {
            Ingresado();
            return string.Join(",", Ejecutar("select name from sqlite_master where type = 'table' order by name").Select(f => ((object[])f)[0]));
        }

        static string[] Columnas(string ProviderName)
        {
            lock (g_conexion)
            {
                using (SqliteCommand pComando = new SqliteCommand("select * from " + ProviderName + " limit 0", g_conexion))
                using (SqliteDataReader pLector = pComando.ExecuteReader())
                {
                    return Enumerable.Range(0, pLector.FieldCount).Select(pLector.GetName).ToArray();
                }
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Ingresado();
            return Columnas(ProviderName).Cast<object>().ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Ingresado();
            object[] pFilas = Ejecutar("select * from " + ProviderName + " where " + Columnas(ProviderName)[0] + " = ?", new[] { Valores(Row)[0] }, 1);
            return pFilas.FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Ingresado();
            return Data;
        }
    }

    // Mono no pasa los [ServiceKnownType] de una operacion a su serializador: se los da este
    class Serializador : DataContractSerializerOperationBehavior
    {
        readonly IList<Type> g_tipos;

        public Serializador(OperationDescription pOperacion) : base(pOperacion)
        {
            g_tipos = pOperacion.KnownTypes;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, g_tipos);
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, g_tipos);
        }
    }

    // Faltas con la razon de la excepcion, RelatesTo en cada respuesta y fin de las sesiones inactivas
    class Despachador : IServiceBehavior, IErrorHandler, IDispatchMessageInspector
    {
        readonly int g_inactividad;
        readonly Dictionary<IContextChannel, Timer> g_timers = new Dictionary<IContextChannel, Timer>();

        public Despachador(int pInactividad)
        {
            g_inactividad = pInactividad;
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher pCanal in serviceHostBase.ChannelDispatchers)
            {
                pCanal.ErrorHandlers.Add(this);
                foreach (EndpointDispatcher pEndpoint in pCanal.Endpoints)
                {
                    pEndpoint.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            IContextChannel pCanal = OperationContext.Current.Channel;
            lock (g_timers)
            {
                Timer pTimer;
                if (!g_timers.TryGetValue(pCanal, out pTimer))
                {
                    pTimer = new Timer(c => ((IContextChannel)c).Abort(), pCanal, Timeout.Infinite, Timeout.Infinite);
                    g_timers[pCanal] = pTimer;
                    pCanal.Closed += (s, e) => { lock (g_timers) { g_timers.Remove(pCanal); } pTimer.Dispose(); };
                }
                pTimer.Change(g_inactividad, Timeout.Infinite);
            }
            return request.Headers.MessageId;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (reply != null && reply.Headers.RelatesTo == null)
            {
                reply.Headers.RelatesTo = (UniqueId)correlationState;
            }
        }

        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            MessageFault pFalta = MessageFault.CreateFault(new FaultCode("Receiver"), new FaultReason(error.Message));
            fault = Message.CreateMessage(version, pFalta, "http://kactus/IKCoEscalWCF/Fault");
        }
    }
}
