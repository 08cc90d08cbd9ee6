// The diagram (the Topology stand-in) draws plain SVG and takes no options.
export function pelbenor_setOptions() {
}
