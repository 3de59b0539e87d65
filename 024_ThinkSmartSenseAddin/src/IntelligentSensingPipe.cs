/*
 * Sends setting changes to a local named-pipe service as small binary messages. CMessageBuilder
 * serialises a command ID followed by integer parameters through BinaryWriter, 4 bytes each in
 * little-endian order. IntelligentSensingPipe exposes the command IDs and the Change methods, each
 * of which builds one message, sends it through CallPipe and returns the first character the
 * service replies with. Every call opens, uses and closes its own pipe connection, so instances
 * hold no connection state.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO;


namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Accumulates one pipe message in memory. The constructor writes the command ID first, so
    /// every message starts with it.
    /// </summary>
    class CMessageBuilder : IDisposable
    {
        private  MemoryStream m_stream;
        private  BinaryWriter m_writer;
        private  bool disposed = false;

        public CMessageBuilder(uint cmdID)
        {
            m_stream = new MemoryStream();
            m_writer = new BinaryWriter(m_stream);
            Add(cmdID);
        }
        ~CMessageBuilder()
        {
            Dispose(false);
        }
        /// <summary>
        /// Returns the builder so parameters can be chained, as in Add(modeid).Add(value).
        /// </summary>
        public CMessageBuilder Add(uint ui)
        {
            m_writer.Write(ui);
            return this;
        }
        public CMessageBuilder Add(int i)
        {
            m_writer.Write(i);
            return this;
        }

        public byte[] ToArray()
        {
            // Flushes first so that bytes still buffered in the writer are included in the copy.
            m_writer.Flush();
            return m_stream.ToArray();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: the streams are closed only on an explicit Dispose, while the
        /// finalizer path only marks the object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (m_stream != null)
                    {
                        m_stream.Close();
                    }
                    if (m_writer != null)
                    {
                        m_writer.Close();
                    }
                }
            }
            disposed = true;
        }

    }
    /// <summary>
    /// Holds no fields. The command IDs are get-only instance properties, so callers create an
    /// instance to read one and then pass it back into a Change method.
    /// </summary>
    public class IntelligentSensingPipe
    {
        //commands
        public uint EVRITRA_SETTING_ENABLE_SST { get; } = 0x00010101;
        public uint EVRITRA_SETTING_ENABLE_BLC { get; } = 0x00020101;
        public uint EVRITRA_SETTING_SET_BLC_AUTO { get; } = 0x00030101;
        public uint EVRITRA_SETTING_ENABLE_MODE { get; } = 0x00040101;
        public uint EVRITRA_SETTING_SET_BROWSING_TIME { get; } = 0x00050101;
        public uint EVRITRA_SETTING_ENABLE_SCREEN_LOCK { get; } = 0x00060101;
        public uint EVRITRA_SETTING_ENABLE_APPROACH { get; } = 0x00070101;
        public uint EVRITRA_SETTING_SET_APPROACH_DISTANCE { get; } = 0x00080101;
        public uint EVRITRA_SETTING_ENABLE_PRESENTLEAVE { get; } = 0x00090101;
        public uint EVRITRA_SETTING_SET_LEAVE_WAIT { get; } = 0x000A0101;
        public uint EVRITRA_SETTING_UI_INSTALL { get; } = 0x000B0101;

        //Add new advanced function for HPD settings
        public uint EVRITRA_SETTING_ENABLE_VIDEOSTOP { get; } = 0x000D0101;
        public uint EVRITRA_SETTING_ENABLE_CAMERADETECT { get; } = 0x000D0201;
        public uint EVRITRA_SETTING_ENABLE_AUTOADJUST { get; } = 0x000E0101;
        public uint EVRITRA_SETTING_HPD_RESET_COMMAND { get; } = 0x000F0101;

        public uint EVRITRA_SETTING_HPD_SET_GLOBAL { get; } = 0x00100101;

        public uint EVRITRA_SETTING_SET_LEAVE_DISTANCE { get; } = 0x00110101;

        public uint EVRITRA_SETTING_ENABLE_CAMERAASSIST { get; } = 0x00120101;
        public uint EVRITRA_SETTING_ENABLE_OVERRIDEOSTIMER { get; } = 0x00130101;
        public uint EVRITRA_SETTING_ENABLE_LEAVE { get; } = 0x00140101;
        public uint EVRITRA_SETTING_SET_LEAVE_TIMER { get; } = 0x00150101;
        public uint EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING { get; } = 0x00160101;
        public uint EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_TIMER { get; } = 0x00170101;
        public uint EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_AC { get; } = 0x00180101;
        public uint EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_DIM { get; } = 0x00190101;
        public uint EVRITRA_SETTING_ENABLE_FACE_SENSING { get; } = 0x001A0101;
        public uint EVRITRA_SETTING_ENABLE_APPROACH_EXTDISP { get; } = 0x001C0101;
        public uint EVRITRA_SETTING_ENABLE_LEAVE_EXTDISP { get; } = 0x001D0101;
        public uint EVRITRA_SETTING_ENABLE_AD_EXTDISP { get; } = 0x001E0101;

        /// <summary>
        /// Overload used by ChangeBrowsingTime; it serialises the builder and delegates to the
        /// byte-array version.
        /// </summary>
        private static int CallPipe(CMessageBuilder builder)
        {
            return CallPipe(builder.ToArray());
        }
        private static int CallPipe(byte[] message)
        {
            int r = 0;
            NamedPipeClientStream pipe = null;
            try
            {
                // Connects to the named pipe on the local machine (".") and allows the server to
                // impersonate the caller.
                pipe = new NamedPipeClientStream(".", "com.evritra.smartsense.settings", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
                // Waits up to 3000 ms. A timeout, like any other error in this block, is swallowed
                // and the method returns 0.
                pipe.Connect(3000);
                BinaryWriter writer = new BinaryWriter(pipe);
                writer.Write(message);
                writer.Flush();
                BinaryReader reader = new BinaryReader(pipe);
                // BinaryReader.Read returns the next character as an int, or -1 if the service
                // closes the pipe without replying.
                r = reader.Read();
            }
            catch { }
            finally
            {
                if (pipe != null)
                {
                    pipe.Close();
                }
            }
            return r;
        }

        public int ChangeSetting(uint command, string parameter)
        {
            int r = 0;
            // Case-sensitive match: only the exact string "True" sends 1, while "true", "1" or
            // null send 0. For example, ChangeSetting(EVRITRA_SETTING_ENABLE_APPROACH, "True")
            // sends the bytes 01 01 07 00 01 00 00 00.
            int tempVal = parameter == "True" ? 1 : 0;
            using (CMessageBuilder builder = new CMessageBuilder(command))
            {
                r = CallPipe(builder.Add(tempVal).ToArray());
            }
            return r;
        }

        public int ChangeSetting(uint command, uint parameter)
        {
            int r = 0;
            using (CMessageBuilder builder = new CMessageBuilder(command))
            {
                r = CallPipe(builder.Add(parameter).ToArray());
            }
            return r;
        }
        public int ChangeSetting(uint command, int parameter)
        {
            int r = 0;
            using (CMessageBuilder builder = new CMessageBuilder(command))
            {
                r = CallPipe(builder.Add(parameter).ToArray());
            }
            return r;
        }

        public int ChangeModeSetting(uint command, string parameter, int modeid)
        {
            int r = 0;
            int tempVal = parameter == "True" ? 1 : 0;
            using (CMessageBuilder builder = new CMessageBuilder(command))
            {
                // The mode ID is written before the on/off value, giving a 12-byte message.
                r = CallPipe(builder.Add(modeid).Add(tempVal).ToArray());
            }
            return r;
        }

        public int ChangeBrowsingTime(uint command, string time)
        {
            int r = 0;
            using (CMessageBuilder builder = new CMessageBuilder(command))
            {
                // Converts minutes to seconds, so "5" sends 300. Non-numeric text makes int.Parse
                // throw out of this method before anything is sent.
                r = CallPipe(builder.Add(int.Parse(time) * 60));
            }
            return r;
        }

    }
}
