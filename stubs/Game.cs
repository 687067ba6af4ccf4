/*
 * Stand-in for the sailing game that loads the plug-in (it can't be had here): the item classes
 * that BibliotecaMod derives from, the item's rigidbody object, the save id, the UI sounds (they
 * only log) and GoPointer, the player's hand, through which a caller picks up, drops, stores,
 * clicks, alt-activates and scrolls items as the player would.
 */
using System;
using UnityEngine;

public class GoPointerButton : MonoBehaviour
{
    public virtual bool OnItemClick(PickupableItem heldItem) => false;
}

public class PickupableItem : GoPointerButton
{
    public GoPointer held;               // the hand that holds it, or null
    public float heldRotationOffset, holdDistance, holdHeight;
    public ItemRigidbody itemRigidbodyC; // the item's body, on an object of its own

    public virtual bool AllowOnItemClick(GoPointerButton target) => false;
    public virtual void OnAltActivate() { }
    public virtual void OnScroll(float input) { }
    public virtual void OnDrop() { }
    public virtual void OnEnterInventory() { }
    public virtual void ExtraLateUpdate() { }

    // The item's object follows its body; ExtraLateUpdate comes with every LateUpdate.
    void Update()
    {
        if (itemRigidbodyC == null) return;
        transform.position = itemRigidbodyC.transform.position;
        transform.rotation = itemRigidbodyC.transform.rotation;
    }
    void LateUpdate() { ExtraLateUpdate(); }
}

public class ShipItem : PickupableItem
{
    public bool sold;
    public float amount;
}

public class ItemRigidbody : MonoBehaviour
{
    public bool attached;
}

public class SaveablePrefab : MonoBehaviour
{
    public int instanceId;
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    void Awake() { instance = this; }
    public void PlayOpenSound() => Console.WriteLine("[sonido] abrir");
    public void PlayCloseSound() => Console.WriteLine("[sonido] cerrar");
    public void PlayParchmentSound() => Console.WriteLine("[sonido] pergamino");
}

public class GoPointer : MonoBehaviour
{
    public PickupableItem heldItem;

    public void PickUpItem(PickupableItem item) { heldItem = item; item.held = this; }

    public void DropItem()
    {
        PickupableItem item = Soltar();
        if (item != null) item.OnDrop();
    }

    public void StoreItem()
    {
        PickupableItem item = Soltar();
        if (item != null) item.OnEnterInventory();
    }

    // Clicks the held item onto the target; an item the target takes leaves the hand.
    public bool ClickOn(GoPointerButton target)
    {
        if (heldItem == null || !heldItem.AllowOnItemClick(target) || !target.OnItemClick(heldItem)) return false;
        DropItem();
        return true;
    }

    public void AltActivate() { if (heldItem != null) heldItem.OnAltActivate(); }
    public void Scroll(float input) { if (heldItem != null) heldItem.OnScroll(input); }

    PickupableItem Soltar()
    {
        PickupableItem item = heldItem;
        heldItem = null;
        if (item != null) item.held = null;
        return item;
    }
}
