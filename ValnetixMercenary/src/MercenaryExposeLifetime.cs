using UnityEngine;
namespace Valnetix.Mercenary { public sealed class MercenaryExposeLifetime:MonoBehaviour{void OnDisable(){MercenaryExpose.RestoreBelow(gameObject);}void OnDestroy(){MercenaryExpose.RestoreBelow(gameObject);}}}
