using System;

namespace Brarinix.Save
{
    public static class SaveGameService
    {
        private static SaveGameData _pending;

        public static bool HasPendingLoad => _pending != null;
        public static bool SaveFromCurrentScene(out string error) => throw new NotImplementedException();
        public static bool QueueLoadFromDisk(out string error) => throw new NotImplementedException();
        public static bool ApplyPendingToScene(out string error) => throw new NotImplementedException();
    }
}
