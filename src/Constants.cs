/*
 * Holds the keywords read from standard input, the echo lines that bracket each command's output
 * in the shell, the status markers written to standard output, and the timing and handshake values
 * that Program uses.
 */
using System;

namespace sshCommand
{
    class Constants
    {
        public const string SSH_SETURL = "sshseturl";
        public const string SSH_SETPORT = "sshsetport";
        public const string SSH_SETUSERNAME = "sshsetusername";
        public const string SSH_SETPASSWORD = "sshsetpassword";
        public const string SSH_SETPRIVATEKEY = "sshsetprivatekey";
        public const string SSH_SETPRIVATEKEYFN = "sshsetprivatekeyfn";
        public const string SSH_EXIT = "sshexit";
        public const string SSH_ENV = "sshsetenv";
        public const string SSH_CONNECT_TEST = "sshtest";
        public const string SSH_EXECWAIT = "sshexecwait";
        /// <summary>
        /// Program searches shell output for these whole lines and also for the text after the
        /// space, which is what the echo prints.
        /// </summary>
        public const string SSH_COMMAND_START = "echo :ssh]start[";
        public const string SSH_COMMAND_END = "echo :ssh]end[";

        public const string SSH_M_ERROR = "\u00040";
        public const string SSH_M_STOP = "\u00041";
        public const string SSH_M_TESTOK = "\u00042";
        public const string SSH_M_NORMAL = "\u00043";
        public const string SSH_M_EXECWAIT = "\u00044";
        public const string SSH_M_EXIT = "\u00045";
        public const string SSH_M_START = "\u00046";

        public const string EXIT_CODE_STR = "\x3";

        /// <summary>
        /// Counts empty polls: 300 polls of SENDWAIT_TIME (200 ms) each give about 60 s.
        /// </summary>
        public const Int32 TIMEOUT_TOP = 300;

        /// <summary>
        /// Sentinels for Program.orgReadChar: SETREADCHAR asks the input thread for a key, and
        /// PASSREADCHAR says that no key is wanted.
        /// </summary>
        public const Int32 SETREADCHAR = -2;
        public const Int32 PASSREADCHAR = -1;

        public const Int32 SENDWAIT_TIME = 200;
    }
}
