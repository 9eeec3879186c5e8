namespace LordaNia.Service.Storage;

/// <summary>Reads/writes whether the user has agreed to the end-user license agreement.</summary>
public interface IEulaStore
{
    /// <summary>
    /// SetHasAgreed takes a bool, so false can be stored as well as true.
    /// </summary>
    bool GetHasAgreed();
    void SetHasAgreed(bool agreed);
}
