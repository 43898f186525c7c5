using System;
using System.Collections.Generic;


namespace CANopentool
{
    #region Documentation Comments Remarks

	// ---------------------------------------------------------------------
	// DOC Notes
	// ---------------------------------------------------------------------
	/*
	 
	- How does program get launched at the command line?
	
		- To use the application at the command line, the complete pathname of CANopentool.exe
		  is used to start it, followed by command-line arguments https://en.wikipedia.org/wiki/Command-line_argument.
		  
		  Example:
		
		    C:> "c:\Tools\CANopentool.exe" program app_s
		  
	- How are the valid command-line options expressed?
	
	    - Arrangement of arguments is "command option".
        - The commands are "program" and "getmac".
        - The options to "program" are app_s, app, app_o, app_t, application,
          boot_s, boot, boot_o, bootloader, boot_t, wififirmware and wifiluascripts.
        - When the option is given without a command, "program" is assumed.
        
		- Concrete sample command lines:
		
		    CANopentool.exe program app
		
		    CANopentool.exe program app_o
		
		    CANopentool.exe program app_t
		
		    CANopentool.exe program boot
		
		    CANopentool.exe program boot_o
		
		    CANopentool.exe program boot_t
		
		    CANopentool.exe getmac
	
*/
	#endregion


	internal class CommandLineOperations
	{
		//----------------------------------------------------------------------------
		#region private static Data
		
		private static bool m_commandLineSeparationReady = true;
		
		private static CommandLineOperation m_currentCommandLineOperation = 
			CommandLineOperation.Undefined;
		
		private static CommandLineOperations m_singleton = null;
		
		// The CAN bit rates, in kbit/s, of the normal bus and of the test-CAN mode.
		public const int BAUDRATE_250_K = 250;
		public const int BAUDRATE_1000_K = 1000;
		private CanOpenHandler m_canOpenHandler = null;
		
		#endregion
		//----------------------------------------------------------------------------
		
		//----------------------------------------------------------------------------
		#region Methods
		
		public static void Exit(Int32 exitCode)
		{
			// The most straightforward way to terminate a .NET Windows app is
			// to call Environment.Exit(n), so:
			//
			Environment.Exit(exitCode);
			
		}		//  Exit(Int32 exitCode)


		public static String GetArg(
			int index,
			String[] arguments = null)
		{
			// Intercept the case where index is negative:

			if (index < 0) { return String.Empty; }

			// Environment.GetCommandLineArgs puts the executable path at index 0, so the first
			// real argument is at index 1. The handler passes ArgvList, with "program" inserted
			// when it was left out, so the file names are at the same index in both forms.
			if (arguments == null) { arguments = Environment.GetCommandLineArgs(); }

			int arguments_size = (arguments == null ? 0 : arguments.Length);
			// An index past the end gives an empty string instead of throwing, so Trim is always
			// called on a non-null value, unless the array itself holds a null entry.
			String arg = (arguments_size > index ? arguments[index] : String.Empty);
			return arg.Trim();
			
		}	//  GetArg(int index, String[] arguments = null)


		static void Environment_Exit(int exitCode)
		{
			  // This is a thin wrapper around Exit, which ends the process at once without
			  // returning to the caller.
			  Exit(exitCode);
			  
		}	//  Environment_Exit(int exitCode)

		
#region handle -- program_faster --silent

		public static void PerformOperationsIfAny()
		{
			
			if (!AnyCommandLineOperation) { return; }

			// This flag starts true and is not changed in this class; when false, operations are
			// skipped even if arguments were parsed.
			if (!m_commandLineSeparationReady) { return; }
			
			// Command-line operations run without message logging and
			// without WiFi load tracing.

			MessageConsoleLog.IsMsgLoggingOn = false;
			CanOpenHandler.TraceWiFiLoadStatus = false;
			
			// The instance is kept in a static field so the handler it creates stays reachable
			// while the commands run.
			m_singleton = new CommandLineOperations();
			m_singleton.PerformOperationsIfAny_Impl();
			
		}	//  PerformOperationsIfAny()
		
#endregion


		public static bool AnyCommandLineOperation
		{ get {
			
			// Reading CurrentCommandLineOperation here triggers the one-time parse.
			if (CurrentCommandLineOperation == CommandLineOperation.Undefined) { return false; }
			if (CurrentCommandLineOperation == CommandLineOperation.None) { return false; }
			
			return true;
			
		} }		//  AnyCommandLineOperation		


		public static CommandLineOperation CurrentCommandLineOperation
		{ get { 

			if (m_currentCommandLineOperation == CommandLineOperation.Undefined)
			{
				// Parsing runs at most once per process, since ParseCommandLineOperation never
				// returns Undefined. It also sets TestCanModeForCmdLineOp and
				// TestCanModeAfterSwitch as a side effect, so read those flags only after this
				// getter has run.
				m_currentCommandLineOperation = ParseCommandLineOperation();
			}
			
			return m_currentCommandLineOperation;
			
		} }		//  CurrentCommandLineOperation

		
		static bool m_testCanModeForCmdLineOp = true;
		
		public static bool TestCanModeForCmdLineOp
		{ get { 
			return m_testCanModeForCmdLineOp;
		} 
			set {
				m_testCanModeForCmdLineOp = value;
			}
		}	//  TestCanModeForCmdLineOp

		
		static bool m_testCanModeAfterSwitch = false;
		
		public static bool TestCanModeAfterSwitch
		{ get {
			return m_testCanModeAfterSwitch;
		}
			private set {
				m_testCanModeAfterSwitch = value;
			}
		}	//  TestCanModeAfterSwitch
		

		
		static IList<String> m_argvList = null;
		internal static IList<String> ArgvList
		{
			get {
				if (m_argvList == null)
				{
					IList<String> currentArgvList = Environment.GetCommandLineArgs();
					IList<String> mutableArgvList = new List<String>(currentArgvList);
					
					// When argument #1 is an option of the "program" command given
					// without the command, the "program" command is inserted in front of it:
					int mutableArgvLissSize = mutableArgvList.Count;
					
					{// Switch statement on command line argument #1
						
						// Only argument #1 is checked; index 0 is the executable path, so with no
						// arguments the empty string reaches the default case and nothing is
						// inserted. The comparison is case-sensitive, so "APP" is not treated as
						// an option.
						switch (mutableArgvLissSize >= 2 ? currentArgvList[1] : String.Empty) 
						{
							case "app_s":
							case "app":
							case "app_o":
							case "app_t":
							case "application":
							{
								mutableArgvList.Insert(1, "program");
								break;
							} 
							
							case "boot_s":
							case "boot":
							case "boot_o":
							case "bootloader":
							case "boot_t":
							{
								mutableArgvList.Insert(1, "program");
								break;
							} 
							case "wififirmware":
							{
								mutableArgvList.Insert(1, "program");
								break;
							}
							
							case "wifiluascripts":
							{
								mutableArgvList.Insert(1, "program");
								break;
							}
							default:
							{
								// Any other argument is left as it is.
								
								break;
							}
						}	//  Switch statement on command line argument #1
						
					}	//  Switch statement on command line argument #1
					
					// The rewritten list is cached for the process lifetime; later changes to the
					// command line are never seen.
					m_argvList = mutableArgvList;
				}	//  if (m_argvList == null)
				
				return m_argvList;
			}	//  get
		}	//  ArgvList
		
		
		private static CommandLineOperation ParseCommandLineOperation()
		{
			// This method parses the command, arg1 = "command", and the option
			// to the "program" command, arg2 = "option".

			var argvList = ArgvList;
			int argvListSize = argvList.Count;
			// Missing arguments become empty strings, so "program" with no option falls to the
			// default case and yields None.
			string arg1 = (argvListSize >= 2 ? argvList[1] : String.Empty);
			string arg2 = (argvListSize >= 3 ? argvList[2] : String.Empty);

			if (arg1 == "program")
			{
				switch (arg2)
				{
					// Option 5. app_s
					case "app_s": { TestCanModeForCmdLineOp = false; TestCanModeAfterSwitch = true; return CommandLineOperation.ProgramApplication; }
					
					// Option 1. app
					case "app": { TestCanModeForCmdLineOp = false; return CommandLineOperation.ProgramApplication; }
					
					// Option 2. app_o
					case "app_o": { TestCanModeForCmdLineOp = false; return CommandLineOperation.ProgramApplication; }
					
					// Option 3. app_t
					case "app_t": { return CommandLineOperation.ProgramApplication; }
					
					// Option 4. application (same thing as option 3)
					case "application": { return CommandLineOperation.ProgramApplication; }
					
					
					// Option 5. boot_s
					case "boot_s":
					{
						TestCanModeForCmdLineOp = false;
						TestCanModeAfterSwitch = true;
						return CommandLineOperation.ProgramBootloader;
					} 
					
					// Option 1.
					case "boot":
					{
						TestCanModeForCmdLineOp = false;
						return CommandLineOperation.ProgramBootloader;
					} 
					
				
					// Option 2. boot_o
					case "boot_o": { TestCanModeForCmdLineOp = false; return CommandLineOperation.ProgramBootloader; } 
						
					
					// Option 3.
					case "bootloader": { return CommandLineOperation.ProgramBootloader; } 
					
				
					// Option 4. boot_t (same thing as option 3)
					case "boot_t": { return CommandLineOperation.ProgramBootloader; } 
					
					
					// wififirmware
					case "wififirmware": { return CommandLineOperation.ProgramWififirmware; }
					
					
					// wifiluascripts
					case "wifiluascripts": { return CommandLineOperation.ProgramWifiluascripts; }
					
					
					// An unknown option yields None rather than Undefined, so the cached result
					// stops any further parsing.
					default: { return CommandLineOperation.None; }
				}
			}	//  if (arg1 == "program")
			
			
			// Anything after "getmac" is ignored.
			if (arg1 == "getmac") {	return CommandLineOperation.GetMac; }
			
			return CommandLineOperation.None;
			
		}		//  ParseCommandLineOperation()
		
		#endregion
		//----------------------------------------------------------------------------
		public void PerformOperationsIfAny_Impl()
		{
			
			// A new CanOpenHandler is created here for the command-line run; this class does not
			// reuse any other handler instance.
			m_canOpenHandler = new CanOpenHandler();
			
			m_canOpenHandler.ExecuteCommandLineCommands();

		}	//  PerformOperationsIfAny_Impl()
	}
}
