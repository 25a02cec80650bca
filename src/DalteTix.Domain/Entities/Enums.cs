/*
 * Enumerations for attendance marks, activity weighting, partial and enrollment status, and
 * student status.
 */
namespace DalteTix.Domain.Entities;

public enum AttendanceValue { Asistencia, Retardo, Justificada, Falta }

public enum ActivityWeightMode { Promedio, Ponderado }

public enum PartialStatus { Open, Closed }

public enum EnrollmentStatus { Activo, CambioGrupo }

public enum StudentStatus { Activo, Inactivo }
