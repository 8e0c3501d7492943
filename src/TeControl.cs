/*
 * Drives a controller over an ICP connection through one lazily created instance. Its constructor
 * sets up logging, the ICP protocol object and a passive observer. Callers then wait for a
 * connection, make sure the firmware runs its application and is configured, and exchange
 * commands. WaitUntilReady ties this together: it polls for a connection, then runs the start
 * sequence when the instance was not started or the firmware no longer reports its application.
 * SendCmd is the common request-and-reply path, while WaitForMsg listens for one message matching
 * a filter.
 */
using System;
using System.Linq;
using System.Threading;

using Support.Icp;
using Tecan.CID.Base.Communication.IcpProtocol;
using Tecan.MAP.Contracts.Services.Logging.Configuration;
using Tecan.MAP.Services.Logging.Client.Channel;
using Tecan.MAP.Contracts.Services.Logging;
using static Support.TeMotion.TeControl;
using Support.TeMotion.ErrorHandling;

namespace Support.TeMotion
{
    public class EventNumberGenerator
    {
        /// <summary>
        /// The largest number Next returns before the sequence starts again.
        /// </summary>
        private readonly int size = 254;
        private int current = 1;

        // Gets the next event number by using an atomic 'compare and swap' operation.
        // This avoids the use of a 'synchronized' method which could be a performance bottleneck
        // if the Next method is called by multiple threads.
        public int Next() 
        {
            // The increment and the reset to 1 at size are one swap, retried when another caller
            // changed the value in between, so the numbers run from 2 to size and wrap.
            int last;
            do last = current; while (Interlocked.CompareExchange(ref current, last + 1 == size ? 1 : last + 1, last) != last);
            // Returns the value just stored, except on the wrap step, where current is reset to 1
            // and the caller still gets size, 254.
            return last + 1;
        }
    }

    public sealed class TeControl
    {
        #region Constants and Fields

        public enum LoggerMods
        {
            CONTINUOUS = 0,
            SINGLE = 1,
            RESET = 2
        }
        /// <summary>
        /// One generator for the whole process, so all callers draw from the same sequence.
        /// </summary>
        public static readonly EventNumberGenerator EventNumberGenerator = new EventNumberGenerator();
        //lazy load, thread-safe singleton
        public static readonly Lazy<TeControl> lazyInstance = new Lazy<TeControl>(() => new TeControl());
        /// <summary>
        /// Random is not thread-safe, so each thread keeps its own; a ThreadStatic field gets no
        /// per-thread initializer, which is why the getter creates it on first use.
        /// </summary>
        [ThreadStatic] private static Random random;

        private PassiveConsoleProtocolObserver _ICPObserver2Console = null;
        private Tecan.MAP.Contracts.Services.Logging.ILoggingChannelFactory _loggingChannelFactory = null;

        private bool hasBeenStarted = false;
        private bool verboseConsoleOut = true;

        #endregion Constants and Fields

        #region Constructors and Destructors

        private TeControl()
        {
            Initialize();
        }

        #endregion Constructors and Destructors

        #region Public Properties
        public IIcpProtocol Icp { get; private set; }
        public static TeControl Instance 
        {
            get
            {
                return lazyInstance.Value;
            }
        }
        #endregion Public Properties

        #region Properties
        private bool IsRunning
        {
            get
            {
                // Each read is a round trip to module 1024, using the same "Application" test as
                // StartTeControl.
                var result = Instance.SendCmd(1024, 0, "RFV");
                return result.Message.Contains("Application");
            }
        }
        #endregion Properties

        #region Destructor
        /// <summary>
        /// Runs on the finalizer thread during shutdown. The observer is null when Initialize
        /// threw before it was made.
        /// </summary>
        ~TeControl()
        {
            _ICPObserver2Console?.Dispose();
        }
        #endregion Destructor

        #region Public Methods and Operators
        public static Random Random
        {
            get
            {
                if(random == null)
                    random = new Random(Guid.NewGuid().GetHashCode());

                return random;
            }
        }
        #endregion

        #region Methods
        private void Initialize()
        {
            // The logging factory is made only when absent and is handed to the protocol factory
            // below, so it must exist first.
            if (_loggingChannelFactory == null)
            {
                var loggingConfiguration = new LoggingConfiguration(1024 * 1024 * 10, "C:\\temp\\", Severity.Debug);
                _loggingChannelFactory = Logger.Initialize(loggingConfiguration);
            }

            this.Icp = IcpProtocolFactory.CreateIcpProtocol(_loggingChannelFactory, new PortScannerFactory());
            // Kept in a field so the finalizer can dispose it.
            _ICPObserver2Console = new PassiveConsoleProtocolObserver(this.Icp);
        }

        public IcpResponse WaitForMsg(short moduleID, short functionId, string msg) => WaitForMsg(moduleID, functionId, msg, IcpMessageType.MODULE_MULTICAST_ASYNC, 30);

        public IcpResponse WaitForMsg(short moduleID, short functionId, string msg, IcpMessageType msgTyp, int timeout = 30)
        {
            
            // The observer filters by module, function, message type and text; the using block
            // disposes it even when the wait throws.
            using (var observer = new CollectingProtocolObserver(this.Icp, moduleID, (byte)functionId, msgTyp, msg))
            {
                return observer.WaitForFirstResponse(TimeSpan.FromSeconds(timeout));
            }
        }

        /// <summary>
        /// timeout is in milliseconds; the loop checks every 50 ms and returns true once any
        /// connection exists, so 2000 allows about 40 checks.
        /// </summary>
        public bool WaitUntilConnectionReady(double timeout = 5000)
        {
            var startTimeStamp = DateTime.UtcNow;
            var _timeout = TimeSpan.FromMilliseconds(timeout);
            while (DateTime.UtcNow - startTimeStamp < _timeout)
            {
                if (this.Icp.Connections.Count != 0)
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            Console.WriteLine($"Did not find TeControl USB connection within {_timeout.TotalSeconds}s");
            return false;
        }

        public IcpResponse SendCmd(short moduleId, Byte functionId, string command, Byte? sequenceNumber = null)
        {
            Console.WriteLine($"->\t{moduleId}\t{functionId}\t\t{command}");
            IcpMessage cmd;
            if (sequenceNumber == null)
                cmd = new IcpMessage(this.Icp.Connections.First(), moduleId, functionId, command);
            else
                cmd = new IcpMessage(this.Icp.Connections.First(), moduleId, functionId, (Byte)sequenceNumber, command);

            // Blocks the calling thread on the task for up to the 5000 ms given to SendAsync.
            var cmdrsp = this.Icp.SendAsync(cmd, TimeSpan.FromMilliseconds(5000)).Result;
            Console.WriteLine($"<-\t{cmdrsp.ModuleId}\t{cmdrsp.FunctionId}\t{cmdrsp.ErrorCode}\t{cmdrsp.Message}");
            // A non-zero error code is only printed here; the response is still returned, and
            // callers decide whether to fail.
            if (cmdrsp.ErrorCode != 0)
                Console.WriteLine($" -> Error: {ErrorCodes.ResolveToErrorText(cmdrsp.ErrorCode)}");
            return cmdrsp;
        }

        public void SendMultiCastCmd(string msg, byte channel, byte sequNr, byte functionID)
        {
            // Sent on the first connection without waiting for a reply.
            IcpMulticastMessage multicastMsg = new IcpMulticastMessage(this.Icp.Connections.First(), channel, functionID, sequNr, msg);
            this.Icp.SendMulticast(multicastMsg);
        }

        ///<summary>
        ///Sends command an awaits response
        ///</summary>
        ///<returns>
        /// Returns Item1: Response message payload
        /// Returns Item2: Response error code. 0 if ok
        /// </returns>
        public static (string Message, byte ErrorCode) SendMsg(short moduleId, byte functionId, string command, byte? sequenceNumber = null)
        {
            // Goes through the singleton, so the first call creates and initializes it.
            var res = Instance.SendCmd(moduleId, functionId, command, sequenceNumber);
            return (res.Message, res.ErrorCode);
        }

        public void StartTeControl()
        {
            // An error on the first RFV is taken as no usable connection and stops the start.
            var res = this.SendCmd(1024, 0, "RFV");
            if(res.ErrorCode != 0)
            {
                throw new TeMotionException("failed to initialize TeControl, no connection?");
            }

            // Without "Application" in the reply, the firmware is told to jump to its application,
            // and the start waits for the RDYAPP multicast with the default 30 s timeout.
            if (!res.Message.Contains("Application"))
            {
                res = this.SendCmd(1024, 0, "JMP APP");
                if (res.ErrorCode == 0)
                {
                    WaitForMsg(1024, 0, "RDYAPP");
                }

                else
                {
                    throw new TeMotionException("failed to init TeControl");
                }
            }

            // These steps run in this order once the application is confirmed; SendCmd prints
            // their error codes but they are not checked here.
            this.SendCmd(1024, 0, "RFV");                       //get firmware revision => no response when executed in bootloader
            this.SendCmd(1024, 0, "CFE 255");                   //Set log mode none
            this.SendCmd(1024, 0, "SVL 3,3.0,3.6");             //Set voltages
            this.SendCmd(1024, 0, "SVL 5,4.5,5.5");             //Set voltages
            this.SendCmd(1024, 0, "SVL 24,21.0,26.0");          //Set voltages
            this.SendCmd(1024, 0, "RAD");                       //Reset all drives
            // Set only after every command above was sent, so a start that threw leaves it false
            // and the next WaitUntilReady tries again.
            this.hasBeenStarted = true;
        }

        public static void WaitUntilReady()
        {
            // Keeps retrying in 2 s rounds with no upper limit until a connection appears.
            while (!Instance.WaitUntilConnectionReady(2000))
                Console.WriteLine("Retrying...");

            // Because || short-circuits, IsRunning, a round trip, is queried only when the
            // instance was already started.
            if (!Instance.hasBeenStarted || !Instance.IsRunning)
                Instance.StartTeControl();

        }
        #endregion
    }
}
