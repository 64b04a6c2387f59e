// PlayerMove and BallController: walking, throwing, picking up and the ball's flight.
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for the player and the ball, run against a hosted game through the Play helpers. Each test
/// starts a host, may paint tiles or move the player, and then advances frames with a key held. It
/// then checks the player's position, the ball's parent, velocity and catchability, the thrown
/// flag, or how many times a log line was written.
/// </summary>
public class PlayerTests
{
    /// <summary>The host's player moved to the centre of cell (0, 0), on a patch of grass.</summary>
    static PlayerMove PlayerOnGrass()
    {
        PlayerMove player = Play.StartHost();
        // Grass is painted around cell (0, 0) so the walking tests start on walkable ground.
        Play.Paint(0, 0, 5, Play.Grass);
        player.transform.position = new Vector3(0.5f, 0.5f, 0f);
        return player;
    }

    [Fact]
    public void TheLocalPlayerWalks6HundredthsAStep()
    {
        PlayerMove player = PlayerOnGrass();
        Play.Frames(10, KeyCode.D);
        Play.Frames(10, KeyCode.W);
        Play.Frames(1);
        // From x 0.5 and y 0.5, ten held frames on each axis reach 1.1, so each frame moves the
        // player 0.06.
        Assert.Equal(1.1f, player.transform.position.x, 4);
        Assert.Equal(1.1f, player.transform.position.y, 4);
    }

    [Fact]
    public void AStepOntoWaterOrOffTheMapIsRefused()
    {
        PlayerMove player = PlayerOnGrass();
        Play.Map.SetTile(new Vector3Int(1, 0, 0), Play.Water);
        Play.Frames(20, KeyCode.D);
        // The player starts 0.5 from the water cell and stops short of x 1, so it never enters
        // that cell.
        Assert.InRange(player.transform.position.x, 0.9f, 1f);

        player.transform.position = new Vector3(-49.5f, 0.5f, 0f);
        Play.Map.SetTile(new Vector3Int(-50, 0, 0), Play.Grass);
        Play.Frames(20, KeyCode.A);
        // Cell -50 is grass, yet walking left stops within 0.1 of x -50, which is the edge of the
        // map.
        Assert.InRange(player.transform.position.x, -50f, -49.9f);
    }

    [Fact]
    public void SpaceThrowsTheBallWhichSlowsAndIsCatchableAfterHalfASecond()
    {
        PlayerMove player = Play.StartHost();
        BallController ball = player.GetMyBall().GetComponent<BallController>();
        Rigidbody2D body = ball.GetComponent<Rigidbody2D>();
        Play.Frames(1, KeyCode.Space);
        Assert.Null(ball.transform.parent);
        Assert.True(player.GetHasThrown());
        float speed = body.linearVelocity.magnitude;
        // After 24 frames the ball is still flying and cannot be caught; two more frames make it
        // catchable and clear the thrown flag.
        Play.Frames(23, KeyCode.Space);
        Assert.False(ball.CanBeCaught());
        Assert.True(body.linearVelocity.magnitude < speed);
        Assert.True(Vector2.Distance(ball.transform.position, player.transform.position) > 1f);
        Play.Frames(2);
        Assert.True(ball.CanBeCaught());
        Assert.False(player.GetHasThrown());
        Play.Frames(1, KeyCode.Space);
        // Space in the last frame does not throw again, because the ball is no longer in the
        // player's hand.
        Assert.Equal(1, Play.Count("CmdThrowBall called"));
    }

    [Fact]
    public void TheBallIsPickedUpInReachOrWithEAndThrownAgain()
    {
        PlayerMove player = Play.StartHost();
        player.GetMyDog().enabled = false;
        GameObject ball = player.GetMyBall();
        Play.Frames(1, KeyCode.Space);
        Play.Frames(30);
        Play.Frames(1, KeyCode.E);
        Assert.Same(player.transform, ball.transform.parent);
        Play.Frames(1, KeyCode.Space);
        Play.Frames(30);
        // Putting the player 0.3 from the landed ball picks it up on the next frame without
        // pressing E.
        player.transform.position = ball.transform.position + new Vector3(0.3f, 0f, 0f);
        Play.Frames(1);
        Assert.Same(player.transform, ball.transform.parent);
        Assert.Equal(Vector3.zero, ball.transform.localPosition);
        Play.Frames(1, KeyCode.Space);
        // Three throws were made, one before the E pickup, one after it and one after the pickup
        // in reach.
        Assert.Equal(3, Play.Count("PlayerMove: Ball thrown successfully"));
    }

    [Fact]
    public void DropOrPickUpMidFlightEndsTheFlightAtOnce()
    {
        PlayerMove player = Play.StartHost();
        BallController ball = player.GetMyBall().GetComponent<BallController>();
        Play.Frames(1, KeyCode.Space);
        ball.Drop();
        Vector3 dropped = ball.transform.position;
        Play.Frames(5);
        // After a drop the ball does not move over five frames and can be caught at once.
        Assert.Equal(dropped, ball.transform.position);
        Assert.True(ball.CanBeCaught());

        ball.Throw(new Vector2(1f, 0f), 8f);
        ball.PickUp(player.transform);
        // A pickup during a throw also ends the flight, setting the velocity to zero.
        Assert.True(ball.CanBeCaught());
        Assert.Equal(Vector2.zero, ball.GetComponent<Rigidbody2D>().linearVelocity);
        Assert.Same(player.transform, ball.transform.parent);
    }

    [Theory]
    [InlineData("Ball")]
    [InlineData("Untagged")]
    public void WithoutMyBallThePickupFindsTheBallByItsOwnerId(string tag)
    {
        PlayerMove player = Play.StartHost();
        GameObject ball = player.GetMyBall();
        // The test passes with either tag, so the private command finds the ball without using its
        // tag.
        ball.tag = tag;
        ball.GetComponent<BallController>().Drop();
        player.SetMyBall(null);
        typeof(PlayerMove).GetMethod("CmdPickUpBall", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, null);
        Assert.Same(ball, player.GetMyBall());
        Assert.Same(player.transform, ball.transform.parent);
    }
}
