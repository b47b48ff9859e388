// Stand-in for Torch's chat command system (Torch.Commands, Torch.Commands.Permissions): the
// attributes, CommandModule with its Context, and a CommandManager that runs a chat line the way a
// player types it, for a player or for the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.Commands.Permissions;
using VRage.Game.ModAPI;
using VRageMath;

namespace Torch.Commands.Permissions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PermissionAttribute : Attribute
    {
        public MyPromoteLevel PromoteLevel { get; }

        public PermissionAttribute(MyPromoteLevel promoteLevel) => PromoteLevel = promoteLevel;
    }
}

namespace Torch.Commands
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute : Attribute
    {
        public string Name { get; }

        public CategoryAttribute(string name) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }

        public CommandAttribute(string name, string description = "")
        {
            Name = name;
            Description = description;
        }
    }

    public class CommandContext
    {
        public IMyPlayer Player { get; internal set; }
        public ITorchPlugin Plugin { get; internal set; }

        /// <summary>Answers the caller: a player in chat, the console on standard output.</summary>
        public void Respond(string message)
        {
            if (Player == null)
                Console.WriteLine($"[console] {message}");
            else
                TorchBase.Instance.CurrentSession.Managers.GetManager<IChatManagerServer>()
                    .SendMessageAsOther("Server", message, Color.White, Player.SteamUserId);
        }
    }

    public abstract class CommandModule
    {
        public CommandContext Context { get; internal set; }
    }

    public class CommandManager
    {
        private readonly Dictionary<string, (MethodInfo Method, ITorchPlugin Plugin)> _commands =
            new Dictionary<string, (MethodInfo, ITorchPlugin)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Finds every command of the plugin's command modules, under "category name".</summary>
        public void RegisterPluginCommands(ITorchPlugin plugin)
        {
            Type[] types;
            try
            {
                types = plugin.GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need what this host does not have (WPF) are left out.
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(CommandModule))))
            {
                var category = type.GetCustomAttribute<CategoryAttribute>()?.Name;
                foreach (var method in type.GetMethods())
                {
                    var command = method.GetCustomAttribute<CommandAttribute>();
                    if (command != null)
                        _commands[category == null ? command.Name : category + " " + command.Name] = (method, plugin);
                }
            }
        }

        public void HandleCommandFromServer(string message) => HandleCommand(message, null);

        /// <summary>Runs a chat line such as <c>!market add "Iron Ingot" 10 5</c>; a null player is the console.</summary>
        public bool HandleCommand(string message, IMyPlayer player)
        {
            var words = Split(message.TrimStart('!'));
            var context = new CommandContext { Player = player };
            var key = words.Count > 1 && _commands.ContainsKey(words[0] + " " + words[1]) ? words[0] + " " + words[1] : words.FirstOrDefault();
            if (key == null || !_commands.TryGetValue(key, out var command))
            {
                context.Respond($"Unknown command: {message}");
                return false;
            }

            var (method, plugin) = command;
            context.Plugin = plugin;
            var required = method.GetCustomAttribute<PermissionAttribute>()?.PromoteLevel ?? MyPromoteLevel.None;
            if (player != null && player.PromoteLevel < required)
            {
                context.Respond($"You need to be a {required} or higher to use that command.");
                return false;
            }

            var args = words.Skip(key.Split(' ').Length).ToList();
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            try
            {
                if (args.Count > parameters.Length)
                    throw new ArgumentException("too many arguments");
                for (var i = 0; i < parameters.Length; i++)
                {
                    if (i < args.Count)
                        values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                    else if (parameters[i].HasDefaultValue)
                        values[i] = parameters[i].DefaultValue;
                    else
                        throw new ArgumentException($"missing <{parameters[i].Name}>");
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                context.Respond($"Error in arguments ({e.Message}). {method.GetCustomAttribute<CommandAttribute>().Description}");
                return false;
            }

            var module = (CommandModule)Activator.CreateInstance(method.DeclaringType);
            module.Context = context;
            try
            {
                method.Invoke(module, values);
            }
            catch (TargetInvocationException e)
            {
                context.Respond($"An error occurred while executing the command: {e.InnerException}");
            }
            return true;
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var quoted = false;
            foreach (var c in line + " ")
            {
                if (c == '"')
                    quoted = !quoted;
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else
                    word.Append(c);
            }
            return words;
        }
    }
}
