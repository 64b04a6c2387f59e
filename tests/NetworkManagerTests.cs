// DogGameNetworkManager: prefab registration, the web transport, leaving and the synced state.
using System;
using Mirror;
using Mirror.SimpleWeb;
using UnityEngine;
using Xunit;

public class NetworkManagerTests
{
    static DogGameNetworkManager Manager(Action<DogGameNetworkManager> setup)
    {
        // The object stays inactive while setup runs, so the manager is configured before
        // SetActive(true) wakes it.
        GameObject managerObject = new GameObject("NetworkManager");
        managerObject.SetActive(false);
        DogGameNetworkManager manager = managerObject.AddComponent<DogGameNetworkManager>();
        setup(manager);
        managerObject.SetActive(true);
        return manager;
    }

    [Fact]
    public void AwakeRegistersTheResourcesDogAndBallOnce()
    {
        Play.NewGame();
        GameObject dog = Resources.Load<GameObject>("Prefabs/Dog"), ball = Resources.Load<GameObject>("Prefabs/Ball");
        DogGameNetworkManager manager = (DogGameNetworkManager)NetworkManager.singleton;
        // Exactly the dog and then the ball, in that order.
        Assert.Equal(new[] { dog, ball }, manager.spawnPrefabs);
        Assert.True(manager.ArePrefabsRegistered());
        Assert.Same(dog, manager.GetDogPrefab());
        Assert.Same(ball, manager.GetBallPrefab());

        // The second manager starts with the dog already listed; it must end with the same two
        // entries, the dog not added twice.
        DogGameNetworkManager second = Manager(m => m.spawnPrefabs.Add(dog));
        Assert.Equal(new[] { dog, ball }, second.spawnPrefabs);
    }

    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    public void APrefabMissingAComponentRegistersNothing(bool dogIdentity, bool dogAI, bool ballController)
    {
        // NewScene, not NewGame: the scene is empty and both prefabs are built here, each row
        // leaving out one component.
        Play.NewScene();
        GameObject dog = Resources.AddAsset(new GameObject("Dog"), "Prefabs/Dog");
        GameObject ball = Resources.AddAsset(new GameObject("Ball"), "Prefabs/Ball");
        if (dogIdentity) dog.AddComponent<NetworkIdentity>();
        if (dogAI) dog.AddComponent<DogAI>();
        ball.AddComponent<NetworkIdentity>();
        if (ballController) ball.AddComponent<BallController>();
        DogGameNetworkManager manager = Manager(m => m.transport = m.gameObject.AddComponent<kcp2k.KcpTransport>());
        Assert.Empty(manager.spawnPrefabs);
        Assert.False(manager.ArePrefabsRegistered());
    }

    [Theory]
    [InlineData(false, "ws://localhost:7778")]
    [InlineData(true, "wss://localhost:7778")]
    public void WithNoTransportAssignedAwakeSetsUpTheWebTransport(bool ssl, string address)
    {
        Play.NewScene();
        // No transport is assigned in setup, so the manager must add the web transport itself.
        DogGameNetworkManager manager = Manager(m => m.enableSsl = ssl);
        SimpleWebTransport web = manager.GetComponent<SimpleWebTransport>();
        Assert.Same(web, manager.transport);
        // The tuple compares port, message size, no-delay and SSL in one assertion.
        Assert.Equal((7778, 16384, true, ssl), (web.port, web.maxMessageSize, web.noDelay, web.sslEnabled));
        manager.StartServer();
        Assert.Equal(1, Play.Count("Server listening on " + address));
    }

    [Fact]
    public void LeavingDestroysThePlayersBallAndDogThenThePlayer()
    {
        PlayerMove player = Play.StartHost();
        GameObject ball = player.GetMyBall(), dog = player.GetMyDogGameObject();
        Play.Frames(1, KeyCode.Space);
        // Throwing first and running a few frames leaves the ball unparented, so its removal
        // cannot come from the player's own destruction, which takes its children with it.
        Play.Frames(5);
        Assert.Null(ball.transform.parent);
        Application.Quit();
        // The references are still held; == reports true because a destroyed Object equals null.
        Assert.True(ball == null);
        Assert.True(player == null);
        Assert.True(dog == null);
    }

    [Fact]
    public void SyncVarHooksLogOldAndNewValuesAndTheDogReferenceFollows()
    {
        PlayerMove player = Play.StartHost();
        Assert.Equal(1, Play.Count("PlayerMove: Dog GameObject changed from null to Dog(Clone)"));
        Assert.Same(player.GetMyDogGameObject().GetComponent<DogAI>(), player.GetMyDog());
        // The target's old value is the zero vector, printed to two decimals.
        Assert.Equal(1, Play.Count("DogAI: Target position changed from (0.00, 0.00, 0.00) to"));
        // Moving the owner five units away must flip the dog's moving state within two frames,
        // logged once.
        player.transform.position += new Vector3(5f, 0f, 0f);
        Play.Frames(2);
        Assert.Equal(1, Play.Count("DogAI: Moving state changed from False to True"));
    }
}
