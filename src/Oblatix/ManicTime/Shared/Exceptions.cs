namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The thing asked for does not exist; the web server answers 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// The request cannot be carried out as asked; the web server answers 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
