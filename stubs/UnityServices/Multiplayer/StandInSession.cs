// The stand-in's session (not a Unity type): the ISession / IHostSession a create or join returns, kept in the
// session registry (SessionRegistry.cs).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    internal sealed class StandInSession : IHostSession
    {
        readonly string id;
        readonly INetworkHandler handler;
        readonly Dictionary<string, SessionProperty> properties = new Dictionary<string, SessionProperty>();
        bool gone;

        internal StandInSession(SessionRegistry.Record record, bool host, INetworkHandler handler)
        {
            // Code, IsLocked and the properties are copied once here and are not reloaded when the
            // session's file changes later, whereas Unity's session object is updated as the
            // session changes on the service.
            id = record.Id; Code = record.Code; IsHost = host; IsLocked = record.IsLocked; this.handler = handler;
            foreach (var p in record.Properties) properties[p.Key] = new SessionProperty(p.Value.Value, p.Value.Visibility, p.Value.Index);
        }

        public string Code { get; }
        public bool IsHost { get; }
        public bool IsLocked { get; set; }

        public IHostSession AsHost()
        {
            if (!IsHost) throw new SessionException("Only the host of a session can change it", SessionError.InvalidOperation);
            return this;
        }

        public void SetProperty(string key, SessionProperty property) => properties[key] = property;

        public Task SavePropertiesAsync()
        {
            if (gone) return Task.FromException(new SessionException("Session not found", SessionError.SessionNotFound));
            bool saved = SessionRegistry.Change(() =>
            {
                var r = SessionRegistry.Find(id);
                if (r == null) return false;
                r.IsLocked = IsLocked;
                r.Properties.Clear();
                foreach (var p in properties) r.Properties[p.Key] = new SessionRegistry.Property { Value = p.Value.Value, Visibility = p.Value.Visibility, Index = p.Value.Index };
                SessionRegistry.Write(r);
                return true;
            });
            return saved ? Task.CompletedTask : Task.FromException(new SessionException("Session not found", SessionError.SessionNotFound));
        }

        public async Task DeleteAsync()
        {
            if (!gone) { gone = true; SessionRegistry.Change(() => { SessionRegistry.Delete(id); return true; }); }
            if (handler != null) await handler.StopAsync();
        }

        public async Task LeaveAsync()
        {
            // The stand-in has no host migration: a host that leaves ends the session.
            if (IsHost) { await DeleteAsync(); return; }
            if (!gone)
            {
                gone = true;
                SessionRegistry.Change(() =>
                {
                    var r = SessionRegistry.Find(id);
                    if (r != null && r.Players > 0) { r.Players--; SessionRegistry.Write(r); }
                    return true;
                });
            }
            if (handler != null) await handler.StopAsync();
        }
    }
}
