namespace WelviTor.Activation;

/// <summary>
/// The publisher's licence server, on the same host as the update feeds, with the publisher key
/// that the update configuration holds. Every platform is checked against it.
/// </summary>
public static class ProductionOnlineConfiguration
{
    public static OnlineConfiguration Value => new("https://license.example/activation", "publisher", "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICOuQFVsHYo4TUmXt9V4wHRMDOrBKcJDRF/7ReRn5c4qCKdnwZ1nrXw8NZ9z8R28fr22ypmgyIKIIGYxXPJoak/frML5RQcOvTnnMK4CxN2KZQP2TSgimGAjIx/FeUprtqoCb9X2ieBQ+StmyuTM4bTJiBJRlHBr+SCNvU4/UGb3LyCnZ73CF4qOwpuKzmuODll8D4R1v1OTN/H1DY9nWJ2pmiPnROZR+Ia/3FvKAnO3ya2sG3s+bf5Zi0KIJLoNbq4WDNSvBdvq7bEVDWV+EmqkqHUeGdwT/POXlsaAL4djQhqWkUJXsEwhojh9zD8b+3alxc/irRsBnrPdYfbBB0INxz5hOjXbqUnQCDhVc5be/LOETccwc0VBzgz/9QiwT1OeeNSXkNe9oXAA1h/rKj22ooo3zQhHKJVp5gKDaTldGtJsZIUGRJH7AXSs3CDQfs0DkoKHtFjmODSrpBsMOlL9bbBawK3m0IBLQEeRXgZWY7jRdjnrKlG73niLmN/gSMFbqx5lm0aK16/6UyjMEj9napxVHNX9Q8hsXI+jSMLGIB20y01k1sdx5Q6tScgMwD5j03R+ntEiZKoE45whH0WFUOZdrP1HAMbXhRQApF0Z4KUU2h+msZONPL1NpbdQKjjDrFOf2+F+WkpZUdFSX+6ufQqqTcd7KPtsb2VZ4arsv/peLEb11CAaPUAF==");
}
