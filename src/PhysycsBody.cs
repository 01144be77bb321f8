/*
 * Rigid body whose child rigid bodies stay frozen without collision until a Player enters its
 * area. Then it freezes itself and disables its own shape. It also releases the children and
 * pushes them away.
 */
using Godot;
public partial class PhysycsBody : RigidBody3D
{
    [Export] protected float _diedForce = 10f;
    [Export] public bool Dead { get; set; }
    public Vector3 DeadModifier { get; set; } = Vector3.Zero;

    public override void _Ready()
    {
        _Activate(true, Vector3.Zero);
    }

    protected virtual void _Activate(bool activate, Vector3 _direction)
    {
        Dead = !activate;
        if (Dead)
        {
            // Deferred, since Godot forbids changing collision shapes inside a physics callback
            // such as a body-entered signal.
            GetNodeOrNull<CollisionShape3D>("CollisionShape3D").SetDeferred("disabled", true);
            Freeze = true;
        }
        foreach (Node physicsElementNode in GetChildren())
        {
            if (physicsElementNode is RigidBody3D physicsElement)
            {
                physicsElement.GetNodeOrNull<CollisionShape3D>("CollisionShape3D").SetDeferred("disabled", activate);
                physicsElement.Freeze = activate;
                if (!activate)
                    physicsElement.ApplyCentralImpulse(_direction * _diedForce + DeadModifier);
            }
        }
    }

    protected virtual void _PlayerInArea(Node3D body)
    {
        // Keeps a second player contact from pushing the pieces again.
        if (Dead) return;
        if (body is Player player)
        {
            Vector3 direction = GlobalPosition.DirectionTo(player.Position);
            _Activate(false, direction);
        }
    }

    private void _OnAreaBodyEntered(Node3D body)
    {
        _PlayerInArea(body);
    }

}
