/*
 * A first-person player alternates between aiming and dashing to the point its attack ray hits,
 * with Points serving as health. Each frame, _Process applies mouse look and eases the field of
 * view, then runs a three-state machine. While aiming, a click that the ray confirms as a hit
 * stores a target and starts moving. Moving ends within _minDistance of that target. Points at or
 * below zero switch to dead and show the death screen. If DropAttack has been set, the next
 * qualifying click is swallowed.
 */
using Godot;

public partial class Player : CharacterBody3D
{
    /// <summary>
    /// Points acts as health: _Process switches to DEAD once it is zero or below.
    /// </summary>
    public int Points { get; set; } = 1;

    [Export]
    private float _maxAngle = 90.0f, _minAngle = -80.0f;

    [Export]
    protected Vector2 _lookDir;

    [Export]
    protected Node3D _cameraNode;

    [Export]
    protected RayCast3D _attackRay;

    [Export]
    private float _playerSpeed = 8.0f, _minDistance = 0.5f;

    [Export]
    private AnimationPlayer _cameraAnim, _fxAnim;

    [Export]
    private Camera3D _camera;

    [Export]
    private float _minFov = 75.0f, _maxFov = 100.0f, _fovChangingSpeed = 15.0f;

    [Export]
    private Control _deathScreen;

    [Export]
    private RichTextLabel _textLabel;

    [Export]
    private Vector2 _pushedTextScale;

    [Export]
    private float _tweenLength = .5f, _tweenCoef = 4.0f;

    public bool DropAttack { get; set; }

    public bool LevelComplete { get; set; } = false;

    [Export]
    private Control _aim;

    private float _runningFov;
    private bool _mouseCaptured;
    private Vector3 _targetPosition;
    private PlayerState _state;
    private Tween _textTween;
    public float MouseSensivity { get; set; } = 0.2f;

    enum PlayerState
    {
        MOOVING,
        AIMING,
        DEAD
    }

    public bool IsDead()
    {
        return _state == PlayerState.DEAD;
    }

    public bool IsAiming()
    {
        return _state == PlayerState.AIMING;
    }

    public void UpdatePoints()
    {
        if (Points < 0)
        {
            Points = 0;
        }

        _textLabel.Text = $"[wave amp=25 freq=8][rainbow freq=.1 sat=.8 val=.8 speed=.2]\t↯ {Points}[/rainbow][/wave]";

        _textTween = CreateTween();
        // The label pops to _pushedTextScale over _tweenLength / _tweenCoef, then eases back over
        // _tweenLength * _tweenCoef. With the defaults that is 0.125 s out and 2 s back, since
        // tweeners run one after another.
        _textTween.TweenProperty(_textLabel, "scale", _pushedTextScale, _tweenLength / _tweenCoef);
        _textTween.TweenProperty(_textLabel, "scale", Vector2.One, _tweenLength * _tweenCoef);
    }

    public void Impact()
    {
        // The impact effect only plays when the effects player is idle, so it cannot cut off a
        // running damage flash. Damage, by contrast, stops and restarts playback.
        if (!(_fxAnim.IsPlaying()))
        {
            _fxAnim.Play("impact", -1, 1, false);
        }
    }

    public void Damage(int points = 1)
    {
        _fxAnim.Stop(false);
        _fxAnim.Play("damage", -1, 1, false);

        Points -= points;
        UpdatePoints();
    }

    public override void _Ready()
    {
        _state = PlayerState.AIMING;
        _runningFov = _minFov;

        UpdatePoints();
    }

    public override void _Process(double delta)
    {
        var d = (float)delta;
        _aim.Visible = _attackRay.IsColliding();

        _HandleCamera(d);

        // Camera handling runs first, so the view still updates on the frame of death. The return
        // means the death screen shows on the next frame.
        if (_state != PlayerState.DEAD && Points <= 0)
        {
            _state = PlayerState.DEAD;
            return;
        }

        switch (_state)
        {
            case PlayerState.AIMING:
                if (_cameraAnim.IsPlaying())
                {
                    _cameraAnim.Stop(false);
                }
                _HandleInput();
                break;
            case PlayerState.MOOVING:
                // MoveToward never overshoots, so arrival is certain. At speed 8 and 60 fps each
                // step covers about 0.133 units.
                if (GlobalPosition.DistanceTo(_targetPosition) <= _minDistance)
                {
                    _runningFov = _minFov;
                    _state = PlayerState.AIMING;
                }
                else
                {
                    if (!(_cameraAnim.IsPlaying()))
                    {
                        // The camera animation keeps playing while moving. It is stopped again in
                        // AIMING or DEAD.
                        _cameraAnim.Play(null, -1, 1, false);
                    }

                    GlobalPosition = GlobalPosition.MoveToward(_targetPosition, d * _playerSpeed);
                }
                break;
            case PlayerState.DEAD:
                if (!(_deathScreen.Visible))
                {
                    _deathScreen.Show();
                }

                if (_cameraAnim.IsPlaying())
                {
                    _cameraAnim.Stop(false);
                }
                break;
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventMouseMotion mouseMotion && !IsDead())
        {
            // Look input is ignored during a dash and while the mouse is not captured.
            if (Input.MouseMode != Input.MouseModeEnum.Captured || _state == PlayerState.MOOVING)
                return;

            _lookDir.Y -= mouseMotion.Relative.X * MouseSensivity;
            _lookDir.X -= mouseMotion.Relative.Y * MouseSensivity;

            // Only pitch is clamped. Yaw accumulates without limit.
            _lookDir.X = Mathf.Clamp(_lookDir.X, _minAngle, _maxAngle);
        }
    }

    private void _HandleInput()
    {
        if (Input.IsActionJustPressed("ui_lmb"))
        {
            _HandleAttack();
        }
    }

    private void _HandleCamera(float delta)
    {
        _camera.Fov = Mathf.Lerp(_camera.Fov, _runningFov, delta * _fovChangingSpeed);

        _cameraNode.RotationDegrees = new Vector3(_lookDir.X, _cameraNode.RotationDegrees.Y, _cameraNode.RotationDegrees.Z);
        // Yaw turns the whole body, with a fixed -90 degree offset. Pitch turns only the camera
        // node, so the body stays upright.
        RotationDegrees = new Vector3(RotationDegrees.X, _lookDir.Y -90.0f, RotationDegrees.Z);
    }

    private void _HandleAttack()
    {
        if (_state != PlayerState.AIMING || !_attackRay.IsColliding())
        {
            return;
        }

        // DropAttack is only consumed after the state and ray checks pass, so clicks that miss
        // leave it set.
        if (DropAttack)
        {
            DropAttack = false;
            return;
        }

        _targetPosition = _attackRay.GetCollisionPoint();
        _state = PlayerState.MOOVING;
        // _HandleCamera widens the FOV toward _maxFov over the next frames. Arrival resets it to
        // _minFov.
        _runningFov = _maxFov;
    }
}
