// Stand-in for the Torch server host API (Torch, Torch.API.*, Torch.Managers, Torch.Session): the
// host object, plugin base, session and plugin managers, chat manager, Persistent<T> and ViewModel.
// Only the members the plugin calls, plus what a host needs to drive them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Commands;
using Torch.Managers;
using Torch.Session;
using VRageMath;

namespace Torch.API
{
    public interface ITorchBase
    {
        string InstancePath { get; }
        ManagerList Managers { get; }
        ITorchSession CurrentSession { get; }
    }
}

namespace Torch.API.Plugins
{
    public interface ITorchPlugin
    {
        void Init(ITorchBase torch);
    }

    /// <summary>
    /// A plugin with a configuration control. WPF does not run here, so the host never asks for
    /// the control, and the interface names no member.
    /// </summary>
    public interface IWpfPlugin : ITorchPlugin
    {
    }
}

namespace Torch.API.Session
{
    public enum TorchSessionState { Loading, Loaded, Unloading, Unloaded }

    public interface ITorchSession
    {
        ManagerList Managers { get; }
    }
}

namespace Torch.API.Managers
{
    /// <summary>Managers of the host or of a session, found by type.</summary>
    public class ManagerList
    {
        private readonly List<object> _managers = new List<object>();

        public void AddManager(object manager) => _managers.Add(manager);

        public T GetManager<T>() where T : class
        {
            foreach (var manager in _managers)
                if (manager is T found) return found;
            return null;
        }
    }

    public interface IChatManagerServer
    {
        void SendMessageAsOther(string author, string message, Color color, ulong targetSteamId = 0, string font = "White");
    }

    /// <summary>Prints every chat message with its author and target (0 is everyone).</summary>
    public class ChatManagerServer : IChatManagerServer
    {
        public void SendMessageAsOther(string author, string message, Color color, ulong targetSteamId = 0, string font = "White")
        {
            var player = targetSteamId == 0 ? null : MySession.Static.Players.TryGetPlayerBySteamId(targetSteamId);
            var target = targetSteamId == 0 ? "all" : $"{player?.DisplayName ?? "?"}({targetSteamId})";
            Console.WriteLine($"[chat {author} -> {target}] {message.TrimEnd()}");
        }
    }
}

namespace Torch.Managers
{
    public class PluginManager
    {
        public Dictionary<Guid, ITorchPlugin> Plugins { get; } = new Dictionary<Guid, ITorchPlugin>();
    }
}

namespace Torch.Session
{
    public delegate void TorchSessionStateChangedDel(ITorchSession session, TorchSessionState newState);

    public class TorchSession : ITorchSession
    {
        public ManagerList Managers { get; } = new ManagerList();
    }

    public class TorchSessionManager
    {
        private readonly ITorchSession _session;

        public TorchSessionManager(ITorchSession session) => _session = session;

        public event TorchSessionStateChangedDel SessionStateChanged;

        /// <summary>Host side: the session moves to a new state and every listener is told.</summary>
        public void SetState(TorchSessionState state) => SessionStateChanged?.Invoke(_session, state);
    }
}

namespace Torch
{
    /// <summary>
    /// The host: its managers (session and plugins) and one session whose managers are the chat and
    /// command managers. Creating it makes it the current instance.
    /// </summary>
    public class TorchBase : ITorchBase
    {
        public static ITorchBase Instance { get; private set; }

        public string InstancePath { get; }
        public ManagerList Managers { get; } = new ManagerList();
        public ITorchSession CurrentSession { get; }

        public TorchBase(string instancePath)
        {
            InstancePath = instancePath;
            Directory.CreateDirectory(instancePath);
            var session = new TorchSession();
            CurrentSession = session;
            Managers.AddManager(new TorchSessionManager(session));
            Managers.AddManager(new PluginManager());
            session.Managers.AddManager(new ChatManagerServer());
            session.Managers.AddManager(new CommandManager());
            Instance = this;
        }
    }

    public abstract class TorchPluginBase : ITorchPlugin
    {
        public ITorchBase Torch { get; private set; }
        public string StoragePath { get; private set; }

        public virtual void Init(ITorchBase torch)
        {
            Torch = torch;
            StoragePath = torch.InstancePath;
        }
    }

    /// <summary>Data kept in an XML file.</summary>
    public class Persistent<T> where T : new()
    {
        public string Path { get; }
        public T Data { get; set; }

        public Persistent(string path, T data)
        {
            Path = path;
            Data = data;
        }

        public static Persistent<T> Load(string path)
        {
            if (!File.Exists(path))
                return new Persistent<T>(path, new T());
            using (var stream = File.OpenRead(path))
                return new Persistent<T>(path, (T)new XmlSerializer(typeof(T)).Deserialize(stream));
        }

        public void Save()
        {
            using (var stream = File.Create(Path))
                new XmlSerializer(typeof(T)).Serialize(stream, Data);
        }
    }

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetValue<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<TValue>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
