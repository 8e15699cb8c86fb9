/// <summary>
/// Holds one parsed reading: sign bit, scaled value, display text and unit, the reply's group code,
/// and the meter's year, batch and serial number.
/// </summary>
public class MeterReading {
    public int NegativeFlag {
        get;
        set;
    }
    public double Value {
        get;
        set;
    }
    public int datagroup {
        get;
        set;
    }
    public string dataStr {
        get;
        set;
    }
    public string Unit {
        get;
        set;
    }
    public string meterYear {
        get;
        set;
    }
    public string meterBatch {
        get;
        set;
    }
    public string meterSerialNumber {
        get;
        set;
    }
}
