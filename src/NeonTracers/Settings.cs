/*
 * Declares the enums listing the selectable tracer colors and tracer style lengths.
 */
namespace NeonTracers;

public enum TracerColor { Green, Red, Amber, Cyan }
public enum TracerStyle { Short, Standard, Long }
