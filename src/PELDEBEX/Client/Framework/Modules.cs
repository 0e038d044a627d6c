/*
 * Finds the program's module classes and routes actions and server messages to the handlers they
 * register. ModuleInfoCollection scans the assembly once for [Module] types. Each ModuleInfo
 * creates instances and keeps a locked list of registrations: actions are called by key through
 * Perform, and server messages are matched and delivered through Raise. Actions.PerformAction
 * reaches every ModuleInfo of a given name, and RemoveHandlers must run when an instance goes away
 * so that it is no longer called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework
{
    public enum ActionMessageType { InitializeRequest, NewEmail, NewCalendar, NewNote, NewTask, Linked }

    public enum ApplicationMessage { ApplicationSettingsError }

    public enum StandardKeys { OpenItem, RemoveItem, ItemDeleted }

    /// <summary>Handles an action or a message sent to a module.</summary>
    public delegate System.EventArgs ActionHandler(string key, object sender, System.EventArgs e);

    public interface IModule
    {
        void RegisterHandlers();
    }

    /// <summary>A module class, its instances and the handlers they registered.</summary>
    public class ModuleInfo
    {
        /// <summary>
        /// An action registration has no Message. A message registration has a Message that builds
        /// the args or returns null, plus the synchronization context it was registered on.
        /// </summary>
        private class Registration
        {
            public object Owner;
            public string Key;
            public ActionHandler Handler;
            public Func<object, object, System.EventArgs> Message;
            public SynchronizationContext Context;
        }

        private readonly List<Registration> m_registrations = new List<Registration>();

        public ModuleInfo(string name, Type type) { Name = name; Type = type; }

        public string Name { get; private set; }
        public Type Type { get; private set; }
        /// <summary>The first instance made.</summary>
        public IModule PrimaryModule { get; private set; }

        public IModule CreateModule(bool registerHandlers)
        {
            var module = (IModule)Activator.CreateInstance(Type);
            // Only the first instance becomes primary; later instances never replace it.
            if (PrimaryModule == null)
                PrimaryModule = module;
            if (registerHandlers)
                module.RegisterHandlers();
            return module;
        }

        public void AddSupportedAction(object owner, string key, ActionHandler handler)
        {
            lock (m_registrations)
                m_registrations.Add(new Registration { Owner = owner, Key = key, Handler = handler });
        }

        /// <summary>Server messages of this type about a T reach the handler as MessageReceivedArgs, on the thread that registered it.</summary>
        public void AddSupportedEvent<T, TMessage>(TMessage messageType, ActionHandler handler, bool background = false)
        {
            // Matches only when the message type equals the registered one and the item is a T;
            // otherwise it returns null, which tells Raise to skip. Example: an item of another
            // type with the right message type yields null.
            Func<object, object, System.EventArgs> message = (type, item) =>
                type is TMessage && Equals(type, messageType) && item is T ? new MessageReceivedArgs<T, TMessage>((T)item, messageType) : null;
            lock (m_registrations)
                m_registrations.Add(new Registration { Owner = handler.Target, Key = messageType.ToString(), Handler = handler, Message = message, Context = SynchronizationContext.Current });
        }

        /// <summary>
        /// Returns a copy, so handlers can add or remove registrations while Perform or Raise walks
        /// the list without holding the lock.
        /// </summary>
        private List<Registration> Registrations()
        {
            lock (m_registrations)
                return m_registrations.ToList();
        }

        internal void Perform(string key, object sender, System.EventArgs e)
        {
            // Only action registrations match here; message registrations with the same key are
            // ignored. Any value a handler returns is discarded.
            foreach (var registration in Registrations().Where(x => x.Message == null && x.Key == key))
                registration.Handler(key, sender, e);
        }

        internal void Raise(object messageType, object item)
        {
            foreach (var registration in Registrations().Where(x => x.Message != null))
            {
                var args = registration.Message(messageType, item);
                if (args == null)
                    continue;
                var handler = registration.Handler;
                // With no captured context, the handler runs at once on the raising thread;
                // otherwise Post queues it and Raise moves on without waiting.
                if (registration.Context == null)
                    handler(registration.Key, this, args);
                else
                    registration.Context.Post(_ => handler(registration.Key, this, args), null);
            }
        }

        internal void RemoveHandlers(object owner)
        {
            lock (m_registrations)
                m_registrations.RemoveAll(x => x.Owner == owner);
        }
    }

    /// <summary>The modules of the program: every class with a [Module] attribute.</summary>
    public class ModuleInfoCollection : IEnumerable<ModuleInfo>
    {
        private static ModuleInfoCollection s_instance;
        private readonly List<ModuleInfo> m_modules;

        private ModuleInfoCollection()
        {
            // Only types that declare ModuleAttribute themselves count, since inherited attributes
            // are not looked up; the list is built once per collection.
            m_modules = typeof(ModuleInfoCollection).Assembly.GetTypes()
                .Select(t => new { Type = t, Attribute = (ModuleAttribute)Attribute.GetCustomAttribute(t, typeof(ModuleAttribute), false) })
                .Where(x => x.Attribute != null)
                .Select(x => new ModuleInfo(x.Attribute.Name, x.Type)).ToList();
        }

        /// <summary>Receives the server's messages.</summary>
        public static ModuleInfo DefaultModule { get; } = new ModuleInfo("Default", null);

        public static ModuleInfoCollection InstanceOf()
        {
            // Built on the first call and reused after that.
            return s_instance ?? (s_instance = new ModuleInfoCollection());
        }

        /// <summary>The first module of that name.</summary>
        public ModuleInfo this[string name] { get { return m_modules.FirstOrDefault(x => x.Name == name); } }

        public ModuleInfo ForType(Type type)
        {
            return m_modules.FirstOrDefault(x => x.Type == type);
        }

        /// <summary>
        /// Several modules may share a name; all of them are returned, unlike the indexer, which
        /// returns only the first.
        /// </summary>
        internal IEnumerable<ModuleInfo> Named(string name)
        {
            return m_modules.Where(x => x.Name == name);
        }

        /// <summary>Drops every action and message handler of a module instance.</summary>
        public void RemoveHandlers(object owner)
        {
            // The default module is not in m_modules, so it is cleared separately.
            DefaultModule.RemoveHandlers(owner);
            m_modules.ForEach(x => x.RemoveHandlers(owner));
        }

        public IEnumerator<ModuleInfo> GetEnumerator() { return m_modules.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class Actions
    {
        /// <summary>Calls the handlers of the key that instances of the named module registered; none, nothing happens.</summary>
        public static void PerformAction(string module, string key, object sender, System.EventArgs e)
        {
            // An unknown module name matches nothing, so the action is silently dropped.
            foreach (var info in ModuleInfoCollection.InstanceOf().Named(module))
                info.Perform(key, sender, e);
        }

        public static void PerformAction<T, TKey>(string module, TKey key, object sender, NewEventArgs<T> e) where T : ItemBase
        {
            // The key is turned into its text, matching how handlers register with ToString; for
            // example, StandardKeys.OpenItem becomes OpenItem.
            PerformAction(module, key.ToString(), sender, (System.EventArgs)e);
        }
    }
}
