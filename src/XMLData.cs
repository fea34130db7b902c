/*
 * Data holders for one device command: its ID, command and response strings, description, example
 * with arguments, and named parameter lists for arguments and responses.
 */
using System;
using System.Windows.Forms;

namespace MiriTra
{
	public class Parameter
	{
		public String paramName;
		public String description;
		public uint paramLen;
	}

	public class Command
	{
		public Int32 commandID;
		public String commandString;
		public String responseString;
		public String commandDescription;
		public String commandExample;
		public String[] exampleArgs;
		public Parameter[] arguments;
		public Parameter[] responses;
	}
}
