using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>The saved connections: new, edit, duplicate and delete, and the SSH host keys the user trusts.</summary>
public partial class MainWindow
{
    void AddConnectionCommands()
    {
        // A tunnel that met an unknown host key hands it here, to ask the user about it.
        SshTunnels.UnknownHostKey = PostRememberSshHostKey;
        AddCommandGroup("Connection",
            new Command("New", MaterialIconKind.ServerPlus, NewConnectionAsync, null),
            new Command("Edit", MaterialIconKind.Pencil, EditConnectionAsync, HasSelectedLocalServer),
            new Command("Duplicate", MaterialIconKind.ContentCopy, DuplicateConnectionAsync, HasSelectedServer),
            new Command("Delete", MaterialIconKind.ServerRemove, DeleteConnectionAsync, HasSelectedLocalServer));
    }

    /// <summary>Edit, Duplicate and Delete act on the server of the selected node.</summary>
    bool HasSelectedServer() => SelectedNode?.Server is not null;

    /// <summary>The shared store's connections are read-only here.</summary>
    bool HasSelectedLocalServer() => SelectedNode?.Server is { IsShared: false };

    async Task NewConnectionAsync() => AddConnection(await ConnectionEditWindow.ShowAsync(this, null));

    async Task DuplicateConnectionAsync() => AddConnection(await ConnectionEditWindow.ShowAsync(this, SelectedNode!.Server.Info, isCopy: true));

    void AddConnection(SavedConnection? connection)
    {
        if (connection is null) return;
        _repository.Connections.Add(connection);
        _repository.Save();
        var node = new ServerNode(connection);
        Explorer.Add(node);
        ExplorerList.SelectedItem = node;
    }

    async Task EditConnectionAsync()
    {
        var server = SelectedNode!.Server;
        var old = server.Info;
        if (await ConnectionEditWindow.ShowAsync(this, old) is not { } edited) return;
        // A host key trusted while the dialog was open (its test) stands, unless the tunnel goes elsewhere now.
        if (edited.SshHostKey.Length == 0 && edited.SshHost == old.SshHost && edited.SshPort == old.SshPort)
            edited.SshHostKey = old.SshHostKey;
        var index = _repository.Connections.FindIndex(c => c.Id == edited.Id);
        if (index >= 0) _repository.Connections[index] = edited;
        else _repository.Connections.Add(edited);
        _repository.Save();
        // A connection that connects elsewhere now needs a new client; a rename or a new colour doesn't.
        var changed = MongoClients.Fingerprint(old) != MongoClients.Fingerprint(edited);
        if (changed) MongoClients.Release(edited.Id);
        server.Update(edited);
        RefreshTabHeaders();
        UpdateCommandStates();
        // The status bar shows the edited name, and checks a connection that connects elsewhere now.
        CheckServerStatus();
        // What was loaded, or failed to load, came from the old connection.
        if (changed && (server.IsExpanded || server.Children.Count > 0 || server.Error is not null)) await server.RefreshAsync();
    }

    async Task DeleteConnectionAsync()
    {
        var server = SelectedNode!.Server;
        if (!await MessageDialog.ConfirmAsync(this, $"Delete the connection “{server.Info.DisplayName}”? Its open tabs close.", "Delete connection", "Delete"))
            return;
        CloseTabs(t => t.Server == server);
        _repository.Connections.RemoveAll(c => c.Id == server.Info.Id);
        _repository.Save();
        Explorer.Remove(server);
        MongoClients.Release(server.Info.Id);
    }

    /// <summary>
    /// Asks whether to trust an SSH host key met for the first time and, if so, keeps it in every
    /// saved connection that tunnels through that SSH host and port without a key yet.
    /// </summary>
    async Task RememberSshHostKeyAsync(string host, int port, string fingerprint)
    {
        var connections = _repository.Connections.Where(c => c.UsesSsh && c.SshHost == host && c.SshPort == port && c.SshHostKey.Length == 0).ToList();
        // A connection still in its dialog (a test) is saved with no key; its first connect asks.
        if (connections.Count == 0) return;
        if (!await MessageDialog.ConfirmAsync(this,
                $"The SSH server {host}:{port} presented a host key this program has not seen before:\n\n{fingerprint}\n\nTrust it? Later connections refuse a different key.",
                "SSH host key", "Trust"))
            return;
        foreach (var connection in connections) connection.SshHostKey = fingerprint;
        _repository.Save();
    }
}
