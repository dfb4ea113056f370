using Sandbox;

public sealed partial class PlayerWeaponController
{
    private bool _carryHoldsAttack;

    /// <summary>
    /// Owner only: draws the queued tracers, aims the weapon at the cursor, follows the equipped slot, then Slot1/Slot2/
    /// SlotPrev/SlotNext switch, Reload refills the magazine from the reserve and Attack1 fires at the weapon's cadence
    /// (hitscan from the magazine, melee, or the bow drawn while held and loosed on release with one arrow). Nothing fires
    /// while a UI, a seat, a carried prop (or the press that threw it), a focus mode, wagon building or death holds the player.
    /// </summary>
    protected override void OnUpdate()
    {
        if (_player == null || !IsLocalPlayer())
            return;
        HitscanTracerVisual.DrawAll(TracerDuration, DrawAimDebugLine);

        if (GetAimPointWorld(out var aimPoint))
            AimDirection = GetAimDirectionFromStablePivot(aimPoint);
        if (_activeWeaponInstance != null && _activeWeaponInstance.IsValid && AimDirection.LengthSquared > 0.0001f)
            _activeWeaponInstance.WorldRotation = Rotation.LookAt(AimDirection);

        RefreshCurrentWeaponFromInventory();
        if (_currentWeapon != _lastVisualWeapon)
        {
            _lastVisualWeapon = _currentWeapon;
            UpdateActiveWeaponVisual();
        }
        EnsureWeaponSpreadGuide();

        // Attack1 throws a carried prop: that press (held on) does not fire too.
        _carryHoldsAttack = _player.CarriedProp != null || _carryHoldsAttack && Input.Down("Attack1");
        if (HUDHelper.IsAnyModalUiOpen || HUDHelper.IsInventoryVisible || _player.MovementLocked || _player.CurrentSeat != null
            || _carryHoldsAttack || Components.Get<HealthComponent>()?.IsDead == true
            || Components.Get<WagonBuildController>()?.BuildModeActive == true)
            return;

        int slot = Input.Pressed("Slot1") ? 0 : Input.Pressed("Slot2") ? 1
            : Input.Pressed("SlotPrev") || Input.Pressed("SlotNext") ? 1 - _currentWeaponIndex : _currentWeaponIndex;
        if (slot != _currentWeaponIndex)
        {
            _bowDrawing = false;
            SetActiveSlot(slot);
            return;
        }
        if (_currentWeapon == null)
            return;

        if (Input.Pressed("Reload") && _inventory.ReloadWeapon(_currentWeaponIndex))
        {
            _isReloading = true;
            _reloadEnd = _currentWeapon.ReloadDurationSeconds;
        }
        if (_isReloading && !_reloadEnd)
            return;
        _isReloading = false;

        if (_currentWeapon.FireType == WeaponFireType.Projectile)
        {
            if (Input.Pressed("Attack1"))
            {
                _bowDrawing = true;
                _bowDrawSince = 0f;
            }
            else if (_bowDrawing && !Input.Down("Attack1"))
            {
                _bowDrawing = false;
                float charge = _bowDrawSince;
                if (charge < ArrowProjectile.MinChargeSecondsToFire || _timeSinceLastShot < _currentWeapon.FireIntervalSeconds
                    || !_inventory.TryConsumeAmmo(_currentWeapon.AmmoType, 1))
                    return;
                _timeSinceLastShot = 0f;
                var muzzle = GetMuzzlePosition();
                var direction = AimDirection.LengthSquared > 0.0001f ? AimDirection : GameObject.WorldRotation.Forward;
                if (GameNetworkAuthority.IsOfflineOrHost)
                    SpawnBowProjectileHost(muzzle, direction, charge);
                else
                    RequestHostBowFire(muzzle, direction, charge);
            }
            return;
        }

        if (!Input.Down("Attack1") || _timeSinceLastShot < _currentWeapon.FireIntervalSeconds)
            return;
        if (_currentWeapon.FireType == WeaponFireType.Melee)
        {
            _timeSinceLastShot = 0f;
            FireMelee();
            return;
        }
        var item = _inventory.EquippedWeapons[_currentWeaponIndex];
        if (item.MagazineAmmo <= 0)
            return;
        item.MagazineAmmo--;
        _timeSinceLastShot = 0f;
        FireHitscan();
    }

    /// <summary>World position of the muzzle: the weapon's "MuzzlePoint", else in front of the weapon holder.</summary>
    private Vector3 GetMuzzlePosition()
    {
        var muzzle = MuzzlePoint != null && MuzzlePoint.IsValid ? MuzzlePoint : FindMuzzlePointUnderWeapon(_activeWeaponInstance);
        return muzzle != null && muzzle.IsValid ? muzzle.WorldPosition : GetWeaponAimPivotWorld() + GameObject.WorldRotation.Forward * 16f;
    }
}
