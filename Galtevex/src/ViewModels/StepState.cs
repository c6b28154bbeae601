/*
 * Three step states, numbered 0 to 2 in declaration order.
 */
namespace Galtevex.ViewModels;

public enum StepState { Pending, Current, Done }
