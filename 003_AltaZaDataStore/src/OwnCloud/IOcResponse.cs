/*
 * Empty abstract base that the Send methods accept and cast to their concrete response type.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud {
    internal abstract class IOcResponse { }
}
