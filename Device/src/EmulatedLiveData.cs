using System;

namespace Device
{
    /// <summary>
    /// One live curve of the emulator file with its results XML. A struct, because the loader
    /// assigns into the elements of a newly allocated array.
    /// </summary>
    struct EmulatedLiveData
    {
        public int LivePointCount;
        public string[] LiveTimeArray;
        public string[] LiveFlowArray;
        public string[] LiveVolumeArray;
        public string XmlLiveResult;
    }
}
