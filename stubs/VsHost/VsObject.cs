// A stand-in for Visual Studio's automation objects, not Visual Studio: one proxy plays DTE2, CommandBars,
// CommandBar, CommandBarControls, CommandBarPopup, CommandBarButton, Commands2, Command and AddIn,
// keeps their property values and answers only the calls that ORiN2Menu makes.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace VsHost
{
	public class VsObject : RealProxy
	{
		public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
		public readonly Dictionary<string, object> Items = new Dictionary<string, object>();	// CommandBars[name], Commands.Item(name)
		public readonly List<VsObject> Controls = new List<VsObject>();	// CommandBarControls
		VsObject owner;

		VsObject(Type type) : base(type) { }

		public static T Make<T>(params object[] values)
		{
			VsObject o = new VsObject(typeof(T));
			for (int i = 0; i < values.Length; i += 2)
				o.Values[(string)values[i]] = values[i + 1];
			return (T)o.GetTransparentProxy();
		}

		public static VsObject Of(object proxy) => (VsObject)RemotingServices.GetRealProxy(proxy);

		public static DTE2 NewIde(int localeID)
		{
			CommandBars bars = Make<CommandBars>();
			Of(bars).Items["MenuBar"] = NewBar();
			return Make<DTE2>("LocaleID", localeID, "CommandBars", bars, "Commands", Make<Commands2>());
		}

		static CommandBar NewBar() => Make<CommandBar>("Controls", Make<CommandBarControls>());

		// the CommandBarControls of the IDE's menu bar, or of a popup's bar
		public static VsObject ControlsOf(object bar) => Of(Of(bar).Values["Controls"]);

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			try
			{
				return new ReturnMessage(Answer(call.MethodName, call.Args), call.Args, call.ArgCount, call.LogicalCallContext, call);
			}
			catch (Exception ex)
			{
				return new ReturnMessage(ex, call);
			}
		}

		object Answer(string name, object[] args)
		{
			switch (name)
			{
				case "get_Item":
				case "Item":
					if (!Items.ContainsKey((string)args[0]))
						throw new ArgumentException("Value does not fall within the expected range.");
					return Items[(string)args[0]];
				case "get_Count":
					return Controls.Count;
				case "Add":	// CommandBarControls.Add(type, id, parameter, before, temporary)
					return Insert((MsoControlType)args[0] == MsoControlType.msoControlPopup
						? (object)Make<CommandBarPopup>("CommandBar", NewBar())
						: Make<CommandBarButton>(), args[3]);
				// The stub keeps only the name and button text and drops the tooltip, bitmap,
				// status and style arguments, which Visual Studio keeps on the command.
				case "AddNamedCommand2":	// (addIn, name, buttonText, tooltip, ...): full name is ProgID.name
					string fullName = Of(args[0]).Values["ProgID"] + "." + args[1];
					if (Items.ContainsKey(fullName))
						throw new ArgumentException("Command " + fullName + " already exists.");
					return Items[fullName] = Make<Command>("Name", fullName, "ButtonText", args[2]);
				case "AddControl":	// Command.AddControl(bar, position)
					return ControlsOf(args[0]).Insert(Make<CommandBarButton>("Caption", Values["ButtonText"], "Command", Values["Name"]), args[1]);
				case "Delete":
					owner.Controls.Remove(this);
					return null;
			}
			if (name.StartsWith("set_"))
			{
				Values[name.Substring(4)] = args[0];
				return null;
			}
			if (name.StartsWith("get_") && Values.ContainsKey(name.Substring(4)))
				return Values[name.Substring(4)];
			// Here any other call, including a read of a property that was never set, throws
			// NotImplementedException; Visual Studio's objects answer such calls.
			throw new NotImplementedException(name);
		}

		object Insert(object control, object position)
		{
			VsObject added = Of(control);
			added.owner = this;
			Controls.Insert(Math.Min(Convert.ToInt32(position) - 1, Controls.Count), added);
			return control;
		}
	}
}
