/*
 * Debug look camera: input accumulates into yaw and pitch angles, scaled by lookSpeed, and is
 * applied as a local rotation every frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class DebugCamera : MonoBehaviour
{
    public float lookSpeed = 50;

    private InputAction cameraAction;
    private Vector2 rotation;

    public void Start()
    {
        Cursor.lockState = CursorLockMode.Locked;

        cameraAction = GetComponent<PlayerInput>().actions["camera"];
        rotation = new Vector2(transform.localRotation.x, transform.localRotation.y);
    }

    public void Update()
    {
        rotation += cameraAction.ReadValue<Vector2>() * new Vector2(lookSpeed, -lookSpeed);
        // Pitch stays between -100 and 100 degrees; ResetRotation zeroes only the yaw.
        rotation.y = Mathf.Clamp(rotation.y, -100, 100);

        UpdateRotation();
    }

    public void ResetRotation()
    {
        rotation.x = 0;
        UpdateRotation();
    }

    private void UpdateRotation()
    {
        transform.localRotation = Quaternion.Euler(rotation.y, rotation.x, 0);
    }
}
