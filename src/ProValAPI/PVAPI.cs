/*
 * Wraps an APL workspace engine created through COM and exposes the ProVal functions in it. The
 * constructor creates the engine, reads the debug and visibility flags from the engine's INI
 * settings, and logs directories and versions when debugging. PVCall sends a named function
 * through the workspace's API_Call, transposes any two-dimensional arrays in the result, and turns
 * exceptions into a two-element error array. ChangeWorkspace unties tied files, changes directory
 * and loads a ProVal workspace. Dispose runs SHUTDOWN through PVCall with doingShutdown set, then
 * drops the engine, after which no member that uses ws can work.
 */
using APLW;
using System.Runtime.InteropServices;
using System;
using System.IO;

namespace ProValAPI
{
    public abstract partial class PVAPI : IDisposable
    {

        /// <summary>
        /// Shared by every member; set to null by Dispose and never recreated.
        /// </summary>
        protected WSEngine ws;
        /// <summary>
        /// Set once in the constructor and gates most logging.
        /// </summary>
        protected bool debug;

        // To detect redundant calls to dispose.

        private bool disposedValue = false;
        /// <summary>
        /// True only while Dispose's SHUTDOWN call runs, so PVCall skips logging COM exceptions
        /// raised during shutdown.
        /// </summary>
        protected bool doingShutdown;

        /// <summary>
        /// Each of these four properties queries the engine on every read; nothing is cached, and a
        /// read after Dispose fails because ws is null.
        /// </summary>
        public string SysDir => (string)ws.Call("SYSDIR");

        public string UserDir => (string)ws.Call("USERDIR");

        public string ProVer => (string)ws.Exec("PROVER");

        public string APLVer => (string)ws.SysCall("SYSVER");

        protected PVAPI()
        {
            try
            {
                doingShutdown = false;

                // An engine class deployed beside ProValAPI.dll is used, else the registered COM engine.
                Type t = Type.GetType("APLW.WSEngineClass, APLW") ?? Type.GetTypeFromCLSID(new Guid("0C2A87CF-1509-4000-B344-7BA9EACF123A"));
                // If neither type lookup succeeds, t is null, CreateInstance throws, and the catch
                // below logs and rethrows it.
                ws = (WSEngine)Activator.CreateInstance(t);

                // Must come after the engine exists, because DebugMode asks the engine for the INI
                // value.
                debug = DebugMode();

                if (debug)
                {
                    LogEvent.Log("Created instance of APL WS Engine ...");

                    LogEvent.Log("ProVal application directory: " + SysDir);
                    LogEvent.Log("Working/User directory: " + UserDir);
                    LogEvent.Log("ProVal version: " + ProVer);

                    // Visibility is only checked when debug is on.
                    if (VisibleMode())
                    {
                        ws.Visible = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                LogEvent.Log("Error: " + ex.ToString());
                throw;
            }
        }

        ~PVAPI()
        {
            // Passes false so a failure during finalization is logged but not rethrown.
            Dispose(false);
        }

        public int Add(int x, int y)
        {
            // Builds an APL expression as text, e.g. x=2, y=3 gives "2 + 3", which the engine
            // evaluates to 5.
            return (int)ws.Exec(x.ToString() + " + " + y.ToString());
        }

        bool DebugMode()
        {
            // Only an int equal to 1 enables debug; any other value or type yields false.
            object p = ws.Exec("INIGET '[API] DEBUG'");
            if (p is int i)
            {
                if (i == 1)
                {
                    LogEvent.Log("");
                    LogEvent.Log("Debug=1");
                    return true;
                }
            }
            return false;
        }

        bool VisibleMode()
        {
            object p = ws.Exec("INIGET '[API] VISIBLE'");
            if (p is int i)
            {
                if (i == 1)
                {
                    LogEvent.Log("Visible=1");
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Never throws: on failure it returns { 1, message }, so callers must check the result
        /// shape and first element.
        /// </summary>
        public object PVCall(string sFuncname, object xParamList = null)
        {
            try
            {
                // Ensures API_Call always receives a parameter value.
                if (xParamList == null)
                    xParamList = "";

                if (debug)
                    LogEvent.Log(sFuncname + " called");

                // This method must have this attribute:
                // [NotNull] , but does not yet.
                // So we always must check result!
                dynamic p = ws.Call("API_Call", xParamList, sFuncname);

                if (p != null)
                {
                    // Changes all GUARANTEED [,] type arrays to APLs [;] type ordering.
                    for (int i = 0; i < p.Length; i++)
                    {
                        // Each rank-2 element is replaced by its transpose; other elements stay as
                        // returned.
                        if (p[i] is Array p2 && (p2.Rank == 2))
                            p[i] = FormatArr(p2);
                    }
                }
                else if ((sFuncname.ToUpper() != "SHUTDOWN") && debug)
                {
                    // Null from SHUTDOWN is expected during Dispose, so only other functions
                    // produce this warning, and only in debug mode.
                    LogEvent.Log("WARNING: The function " + sFuncname + " returned no value.");
                }

                return p;
            }
            catch (Exception ex)
            {
                if (ex is COMException)
                {
                    // Suppressed while disposing, since the engine is being shut down.
                    if (debug && !doingShutdown)
                        LogEvent.Log("COM Exception:  " + ex.ToString());
                    return (new object[] { 1, "COM Exception:  " + ex.ToString() });
                }
                else
                {
                    if (debug)
                        LogEvent.Log("Error:  " + ex.ToString());
                    return (new object[] { 1, "Error:  " + ex.ToString() });
                }
            }
        }



        /// <summary>
        /// Only the directory part of the argument is used: "C:\data\X.w3" yields "C:\data", and
        /// the workspace loaded is "C:\data\ProVal". Exceptions here are not caught and reach the
        /// caller.
        /// </summary>
        public void ChangeWorkspace(string workspace)
        {
            //Extracts the DIR out of the workspace.
            string wsDir = Path.GetDirectoryName(workspace);

            ws.Exec("SENT'END'");

            // releases in-use functions from in-use functions AND ordinary variables.
            ws.SysCall("FUNTIE", ws.SysCall("FNUMS"));
            // Each query's tie numbers are passed straight to the matching untie call.
            ws.SysCall("CFUNTIE", ws.SysCall("CFNUMS"));
            ws.SysCall("CFUNTIE", ws.SysCall("XFNUMS"));
            ws.SysCall("NUNTIE", ws.SysCall("NNUMS"));
            ws.SysCall("NUNTIE", ws.SysCall("XNNUMS"));

            // reset changes from APL default:
            LogEvent.Log("Changing working directory: " + wsDir);
            // The directory change comes before LOAD, so the workspace starts in that directory.
            ws.SysCall("CHDIR", wsDir);

            // change workspace.
            string wsPath = wsDir + @"\" + "ProVal";
            LogEvent.Log("Changing ProVal workspace to: " + wsPath);
            // If LOAD throws, the logging below is skipped and the exception propagates.
            ws.Exec(")LOAD " + wsPath);

            // Write this if we succeed.
            // These lines are reached only if the load did not throw.
            LogEvent.Log("WSID: " + ws.get_SysVariable("WSID"));

            // Reading PROVER after the load reports the version of the newly loaded workspace.
            LogEvent.Log("PROVER: " + ws.Exec("PROVER"));
        }

        object FormatArr(object p)
        {
            switch (p)
            {
                case int[,] ints:
                {
                    // Upper bound plus one is the length for zero-based arrays; a 2x3 input gives
                    // dim0=2, dim1=3, a 3x2 result, and pT[k, r] = ints[r, k].
                    int dim0 = ints.GetUpperBound(0) + 1;
                    int dim1 = ints.GetUpperBound(1) + 1;

                    int[,] pT = new int[dim1, dim0];

                    for (int r = 0; r < dim0; r++)
                    {
                        for (int k = 0; k < dim1; k++)
                            pT[k, r] = ints[r, k];
                    }

                    return pT;
                }

                case double[,] doubles:
                {
                    int dim0 = doubles.GetUpperBound(0) + 1;
                    int dim1 = doubles.GetUpperBound(1) + 1;

                    double[,] pT = new double[dim1, dim0];

                    for (int r = 0; r < dim0; r++)
                    {
                        for (int k = 0; k < dim1; k++)
                            pT[k, r] = doubles[r, k];
                    }

                    return pT;
                }

                case object[,] objects:
                {
                    int dim0 = objects.GetUpperBound(0) + 1;
                    int dim1 = objects.GetUpperBound(1) + 1;

                    object[,] pT = new object[dim1, dim0];

                    for (int r = 0; r < dim0; r++)
                    {
                        for (int k = 0; k < dim1; k++)
                            pT[k, r] = objects[r, k];
                    }

                    return pT;
                }

                case bool[,] bools:
                {
                    int dim0 = bools.GetUpperBound(0) + 1;
                    int dim1 = bools.GetUpperBound(1) + 1;

                    bool[,] pT = new bool[dim1, dim0];

                    for (int r = 0; r < dim0; r++)
                    {
                        for (int k = 0; k < dim1; k++)
                            pT[k, r] = bools[r, k];
                    }

                    return pT;
                }

                // Arrays of any other element type are returned untransposed.
                default:
                    return p;
            }
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Guards against running the shutdown twice; disposedValue is set only after the
            // try/catch completes.
            if (!disposedValue)
            {
                try
                {
                    if (ws != null)
                    {
                        try
                        {
                            if (debug)
                                LogEvent.Log("Closing the WSEngine.");

                            // Hides the engine window before shutting it down.
                            ws.Visible = 0;

                            // Must be set before PVCall so its COM-exception logging is suppressed
                            // during SHUTDOWN.
                            doingShutdown = true;

                            PVCall("SHUTDOWN");
                        }
                        finally
                        {
                            // Release COM reference to 'this' WSEngine object.
                            ws = null;

                            // Runs even if shutdown throws, so ws is always cleared and the flag
                            // reset.
                            doingShutdown = false;

                        }
                    }
                }
                catch (Exception ex)
                {
                    if (debug)
                    LogEvent.Log("Error: " + ex.ToString());

                    // The finalizer's call must not throw: that would end the process.
                    if (disposing)
                        throw;
                }

                // Not reached when an exception is rethrown, but ws is already null then, so a
                // later call only sets this flag.
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);

            // Prevents the finalizer from calling Dispose(false) after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
