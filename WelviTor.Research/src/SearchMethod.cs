/*
 * Selects how a search explores candidate parameters: grid or genetic.
 */
namespace WelviTor.Research;

public enum SearchMethod { Grid, Genetic }
