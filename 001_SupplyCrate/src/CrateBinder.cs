using UnityEngine;

namespace SupplyCrate;

/// <summary>Ties a crate to its interaction object: ticks its pending use and unregisters it with the object.</summary>
internal class CrateBinder : MonoBehaviour
{
    private CrateInstance? m_crate;

    public void Attach(CrateInstance crate) => m_crate = crate;

    private void Update()
    {
        if (m_crate != null) CrateManager.TickPending(m_crate);
    }

    private void OnDestroy() => CrateManager.Unregister(m_crate);
}
