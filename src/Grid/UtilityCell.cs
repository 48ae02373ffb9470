/*
 * Holds the utility layer of one cell: up to three conduits (wire, supply pipe, waste pipe) plus
 * one rotated device, each with the item id that placed it. Each setter sets the presence flag and
 * the id together. As a struct, a changed copy has to be stored back to take effect.
 */
using System;

namespace Brarinix.Grid
{
    /// <summary>Conduits and the device on one cell; default = nothing.</summary>
    [Serializable]
    public struct UtilityCell
    {
        public bool hasWire;
        public bool hasSupplyPipe;
        public bool hasWastePipe;
        public bool hasDevice;
        public string wireItemId;
        public string supplyPipeItemId;
        public string wastePipeItemId;
        public string deviceItemId;
        public int rotation;

        public bool AnyUtility => hasWire || hasSupplyPipe || hasWastePipe || hasDevice;

        public void SetSupplyPipe(string itemId) { hasSupplyPipe = true; supplyPipeItemId = itemId; }
        public void SetWastePipe(string itemId) { hasWastePipe = true; wastePipeItemId = itemId; }
        public void SetWire(string itemId) { hasWire = true; wireItemId = itemId; }

        public void SetDevice(string itemId, int rotDegrees)
        {
            hasDevice = true;
            deviceItemId = itemId;
            rotation = rotDegrees;
        }

        /// <summary>
        /// Clearing the device leaves the conduits in place, and ClearConduits leaves the device,
        /// so each layer can be removed on its own.
        /// </summary>
        public void ClearDevice()
        {
            hasDevice = false;
            deviceItemId = null;
            rotation = 0;
        }

        public void ClearConduits()
        {
            hasWire = hasSupplyPipe = hasWastePipe = false;
            wireItemId = supplyPipeItemId = wastePipeItemId = null;
        }
    }
}
