// DogAI: fetching, waiting for the ball to land, the drop spot, play, swimming, and the debug keys
// of the dog and the player.
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Xunit;
using State = DogAI.DogState;

public class DogTests
{
    [Fact]
    public void TheDogFetchesTheThrownBallAndBringsItBackToItsOwner()
    {
        PlayerMove player = Play.StartHost();
        DogAI dog = player.GetMyDog();
        GameObject ball = player.GetMyBall();
        // Frames(1, Space) runs a single frame with Space held, which throws the ball; states
        // starts from the dog's state right after it.
        Play.Frames(1, KeyCode.Space);
        List<State> states = new List<State> { dog.currentState };
        bool carried = false;
        // The loop ends once at least four states are recorded and the dog is back in Wait, or
        // after 1000 frames, so a stuck dog fails the assert below instead of looping forever.
        for (int i = 0; i < 1000 && (states.Count < 4 || dog.currentState != State.Wait); i++)
        {
            Play.Frames(1);
            // Only changes are appended, so states lists each state in the order it was entered.
            if (states[^1] != dog.currentState) states.Add(dog.currentState);
            // carried latches true if, on any frame of Returning, the ball is parented to the dog.
            carried |= dog.currentState == State.Returning && ball.transform.parent == dog.transform;
        }
        Assert.Equal(new[] { State.Fetching, State.Returning, State.FindingDropSpot, State.Wait }, states);
        Assert.True(carried);
        Assert.True(Vector2.Distance(ball.transform.position, player.transform.position) < 1.5f);
    }

    [Fact]
    public void WhileTheBallIsInTheAirTheDogWaitsNearItAndFetchesItOnceItLands()
    {
        PlayerMove player = Play.StartHost();
        DogAI dog = player.GetMyDog();
        BallController ball = player.GetMyBall().GetComponent<BallController>();
        // The test expects that, with airTime at 4, the ball is still unclaimed after 150 frames:
        // the dog still fetching, standing still, 1.4 to 1.5 units away from it.
        ball.airTime = 4f;
        Play.Frames(1, KeyCode.Space);
        Play.Frames(150);
        Assert.Equal(State.Fetching, dog.currentState);
        Assert.False(dog.isMoving);
        Assert.InRange(Vector2.Distance(dog.transform.position, ball.transform.position), 1.4f, 1.5f);
        Assert.Null(ball.transform.parent);
        for (int i = 0; i < 100 && dog.currentState == State.Fetching; i++) Play.Frames(1);
        Assert.Equal(State.Returning, dog.currentState);
        Assert.Same(dog.transform, ball.transform.parent);
    }

    [Fact]
    public void TheDogDropsTheBallOnTheGrassCellNearestItsOwnerNotNearestItself()
    {
        PlayerMove player = Play.StartHost();
        GameObject ball = player.GetMyBall();
        // Moving the owner to (0.5, 0.5) puts it in cell (0, 0), the centre of the painting below.
        player.transform.position = new Vector3(0.5f, 0.5f, 0f);
        Play.Frames(1, KeyCode.Space);
        // The dog comes back from the ball's side: one grass cell 3 units out on that side, nearer
        // the dog, and one 2 units out across it, nearer the owner; water all around.
        Vector2 owner = player.transform.position;
        // along points from owner to ball and across is along turned a quarter counter-clockwise:
        // along (1, 0) gives across (0, 1), so grass cells (0, 2) and (3, 0).
        Vector2 along = ((Vector2)ball.transform.position - owner).normalized, across = new Vector2(-along.y, along.x);
        Vector3Int nearest = Play.Map.WorldToCell(owner + across * 2f);
        // Water first, then the two grass tiles on top, so they are the only grass within 20 cells
        // of the owner's cell.
        Play.Paint(0, 0, 20, Play.Water);
        Play.Map.SetTile(nearest, Play.Grass);
        Play.Map.SetTile(Play.Map.WorldToCell(owner + along * 3f), Play.Grass);
        Play.Frames(600);
        Assert.Null(ball.transform.parent);
        Assert.Equal(nearest, Play.Map.WorldToCell(ball.transform.position));
    }

    [Fact]
    public void WithNoGrassInReachTheDogDropsTheBallWhereItStands()
    {
        PlayerMove player = Play.StartHost();
        DogAI dog = player.GetMyDog();
        GameObject ball = player.GetMyBall();
        player.transform.position = new Vector3(0.5f, 0.5f, 0f);
        Play.Frames(1, KeyCode.Space);
        // A radius of 30 turns cells -30 to 30 on both axes to water around the owner.
        Play.Paint(0, 0, 30, Play.Water);
        Play.Frames(600);
        Assert.Null(ball.transform.parent);
        Assert.Equal(State.Wait, dog.currentState);
    }

    [Fact]
    public void APlayingDogRunsAboutForThreeSecondsThenFollowsAgain()
    {
        Play.NewGame();
        // Set on the prefab asset before the host starts: Object.Instantiate copies public fields,
        // so the spawned dog starts with playChance 1.
        Resources.Load<GameObject>("Prefabs/Dog").GetComponent<DogAI>().playChance = 1f;
        NetworkManager.singleton.StartHost();
        Play.Frames(70);
        DogAI dog = Object.FindObjectsByType<DogAI>(FindObjectsSortMode.None)[0];
        Assert.Equal(State.Playing, dog.currentState);
        // Zero now so that, when the play ends, the dog does not start playing again.
        dog.playChance = 0f;
        Vector3 start = dog.transform.position;
        Play.Frames(100);
        Assert.Equal(State.Playing, dog.currentState);
        Assert.True(Vector3.Distance(start, dog.transform.position) > 1f);
        Play.Frames(60);
        Assert.Equal(State.Wait, dog.currentState);
    }

    [Fact]
    public void TheAnimatorSwimsOnWaterAndSpeedAndFlipFollowTheMotion()
    {
        PlayerMove player = Play.StartHost();
        DogAI dog = player.GetMyDog();
        Animator animator = dog.GetComponent<Animator>();
        Vector3Int cell = Play.Map.WorldToCell(dog.transform.position);
        // Grass all around the dog's cell, then water under it alone, so only the cell it stands
        // on is water.
        Play.Paint(cell.x, cell.y, 8, Play.Grass);
        Play.Map.SetTile(cell, Play.Water);
        Play.Frames(1);
        Assert.True(animator.GetBool("IsSwimming"));
        Assert.Equal(0f, animator.GetFloat("Speed"));

        Play.Map.SetTile(cell, Play.Grass);
        // Moving the owner five units to the right sets the dog running; the test expects Speed 3
        // to two decimals and a flipped sprite, and an unflipped one after the owner moves left.
        player.transform.position = dog.transform.position + new Vector3(5f, 0f, 0f);
        Play.Frames(5);
        Assert.False(animator.GetBool("IsSwimming"));
        Assert.Equal(3f, animator.GetFloat("Speed"), 2);
        Assert.True(dog.GetComponent<SpriteRenderer>().flipX);
        player.transform.position = dog.transform.position - new Vector3(5f, 0f, 0f);
        Play.Frames(5);
        Assert.False(dog.GetComponent<SpriteRenderer>().flipX);
    }

    [Theory]
    [InlineData(KeyCode.P, "Pickup Debug - HasBall: True")]
    [InlineData(KeyCode.B, "Ball Debug - Distance: 0.00, HasBall: True, HasThrown: False")]
    [InlineData(KeyCode.N, "PlayerMove Debug - isLocalPlayer: True, isOwned: True, isServer: True, isClient: True")]
    [InlineData(KeyCode.H, "HasBall Debug - myBall null: False, parent is player: True")]
    [InlineData(KeyCode.D, "DogAI Server Debug - isMoving: False")]
    [InlineData(KeyCode.T, "=== TILE DETECTION TEST ===")]
    public void DebugKeysPrintTheStateTheyName(KeyCode key, string printed)
    {
        Play.StartHost();
        Play.Frames(1, key);
        // Count must be exactly 1: one frame with the key held prints its line once.
        Assert.Equal(1, Play.Count(printed));
    }
}
