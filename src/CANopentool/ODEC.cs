namespace CANopentool
{
    /// <summary>
    /// This enum marks what kind of dictionary access or background request an entry stands for.
    /// </summary>
    internal enum ODEC
    {
        None,                      //Not defined 
        All,                       //All objects in the structure are populated from the firmware.
        PdoRelated,                //The 'common pdo communication and mapping parameters' are populated from firmware.
        StringEntry,               //A string or opstring entry in the object dictionary.
        ErrorRegister,             //Not a object dictionary entry but "background request" to configure the emergency messages in the firmware based on the device error register setting.
        ComPar_CobId,              //The entry is a communication parameter -> cob id.
        ComPar_TransmissionType,   //The entry is a communication parameter -> transmission type.
        MapPar_Count,              //The entry is a mapping parameter's -> count (number of mappings).
        MapPar_Part,               //The entry is a mapping parameter's mapping.
        ComPar_InhibitTime,        //The entry is a communication parameter -> inhibit time.
        ComPar_EventTimer          //The entry is a communication parameter -> event timer.
    }
}
