namespace RMS.Utility.Models;

// Users and residences as the booking service reads them: by their number under the name ID (views of the same tables).
public class UserRecord : User {
    public int ID { get => Id; set => Id = value; }
}

public class ResidenceRecord : Residence {
    public int ID { get => Id; set => Id = value; }
}
