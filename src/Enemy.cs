/*
 * An enemy body that turns its head toward the player, shoots when its ray hits an aiming player,
 * scores a kill once it is pushed far enough from where it started, and settles touch with the
 * player by comparing point totals. Initialize must provide the player and manager first, since
 * tracking, shooting and the distance check are skipped while _player is null. _Ready stores the
 * start position for the distance check and colours the label. _Activate removes a dead enemy from
 * the manager and shows or hides the label.
 */
using Godot;

public partial class Enemy : PhysycsBody
{
    [Export] protected int _points = 2;

    [Export] protected Label3D _label;

    [Export] protected RigidBody3D _head;
    
    [Export] protected RayCast3D _rayCast;

    [Export] protected AnimationPlayer _animationPlayer;
	
	protected Player _player;
	protected EnemyManager _enemyManager;
	protected Vector3 _targetPosition;
	[Export] protected float _dieDistance = 10.0f;
	protected Vector3 _initialPosition;
	[Export] protected bool _isShooting = false;
    [Export] protected MeshInstance3D _shootingMesh;
    [Export] protected float _shootingSpeed = 0.1f;
    [Export] protected Gradient _pointsGradient;
    [Export] public bool CanShoot { get; set; } = true;
    [Export] public bool CantDie { get; set; } = false;
	
	public void Initialize(Player player, EnemyManager enemyManager, int fontSize = 0)
	{
		_player = player;
        _enemyManager = enemyManager;
		if (fontSize > 0)
		{
			_label.FontSize = fontSize;
		}
	}

    public override void _Ready()
    {
	    base._Ready();
	    _shootingMesh?.Hide();
	    if (_label != null)
	    {
		    _label.Text = _points.ToString();
		    // The point value is used as a gradient index, clamped to the last colour, so 7 points
		    // with five colours uses index 4.
		    int colorIndex = _points;
		    if (colorIndex >= _pointsGradient.Colors.Length)
		    {
			    colorIndex = _pointsGradient.Colors.Length-1;
		    }
			_label.Modulate = _pointsGradient.GetColor(colorIndex);
		}
	    
	    _initialPosition = GlobalPosition;
    }

	public override void _Process(double delta)
	{
		if (Dead) return;
		if (_player != null && _head != null && !_isShooting)
		{
			_head.LookAt(_player.GlobalPosition);
			
			if (_RaycastCollidingWithPlayer())
			{
				_targetPosition = _rayCast.GetCollisionPoint();
				_StartShooting();
			}
		}

		if (!Freeze && _player != null)
		{
			// Once the body is not frozen and has moved _dieDistance (10 by default) from its
			// start, the player gains a point and the enemy is deactivated.
			if (GlobalPosition.DistanceTo(_initialPosition) >= _dieDistance)
			{
				_player.Points++;
				_player.UpdatePoints();
                
                _animationPlayer?.Stop();
                _animationPlayer?.Play("dead");
				_Activate(false, Vector3.Zero);
			}
		}
	}

	protected bool _RaycastCollidingWithPlayer()
	{
		// Every condition must hold, and the collider must be the player object itself.
		return CanShoot && _player != null  && _player.IsAiming() && _rayCast.IsColliding() && _rayCast.GetCollider()== _player;
	}

    protected virtual void _SetCylinderBetweenPointsAlt(Vector3 end)
    {
        var start = _head.GlobalPosition;
        if (_shootingMesh == null)
        {
            GD.PrintErr("Cylinder MeshInstance3D is not assigned!");
            return;
        }
        
        Vector3 direction = end - start;
        float distance = direction.Length();
        
        // Near-zero length would give a degenerate scale, so the mesh is flattened at the head
        // instead.
        if (distance < 0.001f)
        {
            _shootingMesh.Scale = new Vector3(1, 0.001f, 1);
            _shootingMesh.GlobalPosition = start;
            _shootingMesh.Rotation = Vector3.Zero;
            return;
        }
        
        Vector3 midPoint = (start + end) / 2;
        _shootingMesh.GlobalPosition = midPoint;
        // The Y scale is half the span, so points 6 units apart give a scale of 3, centred at the
        // midpoint.
        float targetHeight = distance / 2.0f;
        
        _shootingMesh.Scale = new Vector3(1, targetHeight, 1);
        _shootingMesh.Rotation = Vector3.Zero;
        
        if (end != start)
        {
            _shootingMesh.RotateX(Mathf.Pi / 2);
        }
    }

    protected virtual void _ShowShoot()
    {
	    if (_head == null) return;
	    _SetCylinderBetweenPointsAlt(_targetPosition);
	    if (_shootingMesh == null) return;
	    _shootingMesh.Visible = true;
	    // The tween hides the beam again after _shootingSpeed seconds.
	    CreateTween().TweenProperty(_shootingMesh,
		     "visible", false, _shootingSpeed);
    }

    protected virtual void _StartShooting()
    {
        _animationPlayer?.Play("shooting");
    }
    
    protected virtual void _FinishShooting()
    {
	    // The ray is checked again here, so the player takes damage only if still aiming and in
	    // line when the shot ends.
	    if (_RaycastCollidingWithPlayer())
	    {
		    _player?.Damage(1);
	    }
    }
    
    protected override void _Activate(bool activate, Vector3 _direction)
	{
		base._Activate(activate, _direction);
		if (Dead)
		{
			_enemyManager?.RemoveEnemy(this);

            // Any other animation is stopped, but a running "dead" animation is left to finish.
            if (_animationPlayer != null && _animationPlayer.IsPlaying() && _animationPlayer.CurrentAnimation != "dead")
            {
                _animationPlayer.Stop();
            }
		}

		if (_label != null)
		{
			_label.Visible = activate;
		}
		
	}
	
	protected override void _PlayerInArea(Node3D body)
	{
		if (Dead) return;
		if (body is Player player)
		{
			if (!player.IsDead())
			{
				// A player with 3 points against an enemy worth 2 goes to 4, a tie costs one
				// damage, and fewer points costs damage and resets the points to 0.
				if (player.Points > _points)
				{
					player.Points += 1;
					player.Impact();
				}
				else if (player.Points == _points)
				{
					player.Damage(1);
				}
				else
				{
					player.Damage(1);
					player.Points = 0;
				}
				player.UpdatePoints();
				// Unless CantDie is set, the enemy deactivates and gets the direction from itself
				// toward the player.
				if (!CantDie)
				{
					var direction = GlobalPosition.DirectionTo(player.Position);
					_Activate(false, direction);
				}
			}
		}
	}

	private void _OnAreaBodyEntered(Node3D body)
	{
		_PlayerInArea(body);
	}

}
