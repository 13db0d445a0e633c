using System.Net;
using TeamTunnel.Runtime;

namespace TeamTunnel.Tests;

public class EnrollmentTests
{
    [Fact]
    public async Task ActivateThenFetchThroughTheTeamServiceStandIn()
    {
        using var service = StubProcess.StartWeb("team-service", Path.Combine(StubProcess.RepoRoot, "stubs", "team-service", "team.sample.json"));
        using var client = new EnrollmentClient();
        // The service address comes only from this environment variable, so when it is unset
        // FetchAsync throws and names the variable.
        Environment.SetEnvironmentVariable(EnrollmentClient.ServiceUrlVariable, null);
        var unset = await Assert.ThrowsAsync<InvalidOperationException>(() => client.FetchAsync("token", default));
        Assert.Contains(EnrollmentClient.ServiceUrlVariable, unset.Message);
        Environment.SetEnvironmentVariable(EnrollmentClient.ServiceUrlVariable, service.Address.ToString());

        var deviceId = Guid.NewGuid().ToString("D");
        var access = await client.ActivateAsync("TEAM-DEMO-0001", deviceId, "测试电脑", default);
        Assert.Equal(deviceId, access.DeviceId);
        Assert.Equal("测试电脑", access.DeviceName);
        Assert.Equal("local-1", Assert.Single(access.Nodes).Node.Id);
        var fetched = await client.FetchAsync(access.AccessToken, default);
        Assert.Equal("stand-in-password-1", fetched.Nodes[0].Password);

        var used = await Assert.ThrowsAsync<HttpRequestException>(() => client.ActivateAsync("TEAM-DEMO-0001", deviceId, "x", default));
        Assert.Equal(HttpStatusCode.Forbidden, used.StatusCode);
        // A token the service never issued gets 401.
        var revoked = await Assert.ThrowsAsync<HttpRequestException>(() => client.FetchAsync("unknown", default));
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
    }

    [Fact]
    public void IncompleteOrInvalidAccessIsRefused()
    {
        var node = new NodeAccess(new() { Id = "a", Name = "A", Address = "203.0.113.1" }, "pw");
        var good = new DeviceAccess(Guid.NewGuid().ToString("D"), "pc", "token", [node], "1");
        // A valid access object comes back as the same instance, while an empty token, an empty
        // password or a duplicated node are each refused.
        Assert.Same(good, EnrollmentClient.RequireComplete(good));
        Assert.Throws<InvalidDataException>(() => EnrollmentClient.RequireComplete(good with { AccessToken = "" }));
        Assert.Throws<InvalidDataException>(() => EnrollmentClient.RequireComplete(good with { Nodes = [node with { Password = "" }] }));
        Assert.Throws<InvalidDataException>(() => EnrollmentClient.RequireComplete(good with { Nodes = [node, node] }));
    }

    [Fact]
    public void CredentialStoreSavesLoadsClearsAndKeepsDeviceId()
    {
        using var directory = new TempDirectory();
        var store = new DeviceCredentialStore(directory.Path);
        Assert.Null(store.Load());
        var id = store.GetOrCreateDeviceId();
        // The device id is stored in the canonical lowercase D form of a Guid.
        Assert.Equal(Guid.Parse(id).ToString("D"), id);
        var access = new DeviceAccess(id, "pc", "token", [new NodeAccess(new() { Id = "a", Name = "A", Address = "exit.example.com", Port = 8443, CertificatePem = "PEM" }, "pw")], "7");
        store.Save(access);
        var loaded = new DeviceCredentialStore(directory.Path).Load()!;
        Assert.Equal(("token", "7", 8443, "PEM", "pw"), (loaded.AccessToken, loaded.Revision, loaded.Nodes[0].Node.Port, loaded.Nodes[0].Node.CertificatePem, loaded.Nodes[0].Password));
        store.Clear();
        Assert.Null(store.Load());
        // Clear removes the stored access but not the device id, which a new store on the same
        // directory still returns.
        Assert.Equal(id, new DeviceCredentialStore(directory.Path).GetOrCreateDeviceId());
        File.WriteAllText(Path.Combine(directory.Path, "device-access.json"), "{");
        // A damaged access file throws instead of reading as no access.
        Assert.Throws<InvalidDataException>(() => store.Load());
    }
}
