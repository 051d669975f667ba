namespace Cortado.CloudPrinting { }
