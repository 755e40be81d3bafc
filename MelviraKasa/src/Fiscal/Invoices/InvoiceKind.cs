namespace Melvira.Kasa.Fiscal.Invoices;

// The numbers are the fiscal processor's invoiceType, transactionType and paymentType codes.
public enum InvoiceKind { Normal = 0, Proforma = 1, Copy = 2, Training = 3, Advance = 4 }

public enum TransactionKind { Sale = 0, Refund = 1 }

public enum PaymentKind { Other = 0, Cash = 1, Card = 2, Check = 3, WireTransfer = 4, Voucher = 5, MobileMoney = 6 }
